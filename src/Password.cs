using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace ForeignMigratorCore
{
    /// <summary>
    /// 	Provides various ways of generating unique, random passwords.
    /// </summary>
    public static class Password
    {
        private const int c_defaultPasswordLength = 8;

        private static readonly string[] s_categories;
        private static readonly string s_allCharacters;

        static Password()
        {
            s_categories = new string[] { "abcdefghijklmnopqrstuvwxyz", "ABCDEFGHIJKLMNOPQRSTUVWXYZ", "0123456789", "!@$%*-+=:;<>,.?_" };
            s_allCharacters = string.Join(string.Empty, s_categories);
        }

        /// <summary>
        /// 	<para>Generates a new, random password of 8 characters, containing a mixture of lower-case letters, upper-case letters, numbers, and the following symbols: !@$%*-+=:;&lt;&gt;.,?_</para>
        /// <para>The password generated will satisfy 1 of the following 4 complexity requirements:</para>
        /// <list type="bullet">
        /// 	<item>a minimum of 1 lower-case letter, 1 upper-case letter and 1 number</item>
        /// 	<item>a minimum of 1 lower-case letter, 1 upper-case letter and 1 symbol</item>
        /// 	<item>a minimum of 1 lower-case letter, 1 number and 1 symbol</item>
        /// 	<item>a minimum of 1 upper-case letter, 1 number and 1 symbol</item>
        /// </list>
        /// </summary>
        /// <remarks>
        /// <para>All generated passwords will comply with 1 or more of the above password complexity requirements.</para>
        /// </remarks>
        /// <returns>
        /// 	<para>A random password of 8 characters in length.</para>
        /// </returns>
        public static string GenerateRandomString()
        {
            return GenerateRandomString(c_defaultPasswordLength);
        }

        /// <summary>
        /// 	<para>Generates a new, random password of 8 characters, containing a mixture of lower-case letters, upper-case letters, numbers, and the following symbols: !@$%*-+=:;&lt;&gt;,.?_</para>
        /// <para>The password returned will comply with 1 or more of the following 4 complexity requirements:</para>
        /// <list type="bullet">
        /// 	<item>a minimum of 1 lower-case letter, 1 upper-case letter and 1 number</item>
        /// 	<item>a minimum of 1 lower-case letter, 1 upper-case letter and 1 symbol</item>
        /// 	<item>a minimum of 1 lower-case letter, 1 number and 1 symbol</item>
        /// 	<item>a minimum of 1 upper-case letter, 1 number and 1 symbol</item>
        /// </list>
        /// </summary>
        /// <param name="length">
        /// 	<para>Number of characters in length the generated password must be.</para>
        /// </param>
        /// <remarks>
        /// <para>All generated passwords will comply with 1 or more of the above password complexity requirements.</para>
        /// </remarks>
        /// <returns>
        /// 	<para>A random password of <paramref name="length"/> characters in length.</para>
        /// </returns>
        public static string GenerateRandomString(int length)
        {
            RNGCryptoServiceProvider rngProvider = new RNGCryptoServiceProvider();
            byte[] randomBytes = new byte[length];
            rngProvider.GetNonZeroBytes(randomBytes);
            StringBuilder sb = new StringBuilder();
            Array.ForEach(randomBytes, i => sb.Append(getRandomChar(s_allCharacters, i)));
            // new random value for fixing category
            rngProvider.GetNonZeroBytes(randomBytes);
            checkCategories(sb, randomBytes);
            return sb.ToString();
        }

        private static void checkCategories(StringBuilder password, byte[] randomBytes)
        {
            for (int i = 0; i < s_categories.Length; i++)
            {
                string category = s_categories[i];
                if (isCategoryMissed(password, category))
                {
                    string replaceableCategory = getReplaceableCategory(password);
                    replaceChar(password, replaceableCategory, category, randomBytes[i]);
                }
            }
        }

        private static void replaceChar(StringBuilder password, string replaceableCategory, string category, byte randomByte)
        {
            for (int i = 0; i < password.Length; i++)
            {
                if (replaceableCategory.IndexOf(password[i]) != -1)
                {
                    password[i] = getRandomChar(category, randomByte);
                    break;
                }
            }
        }

        private static string getReplaceableCategory(StringBuilder password)
        {
            int[] counters = new int[s_categories.Length];
            string sPassword = password.ToString();
            for (int i = 0; i < sPassword.Length; i++)
            {
                char c = sPassword[i];
                for (int j = 0; j < s_categories.Length; j++)
                {
                    if (s_categories[j].IndexOf(c) != -1)
                    {
                        counters[j]++;
                        if (counters[j] > 1)
                        {
                            return s_categories[j];
                        }
                    }

                }
            }
            return null;
        }

        private static bool isCategoryMissed(StringBuilder password, string category)
        {
            return password.ToString().IndexOfAny(category.ToCharArray()) == -1;
        }

        private static char getRandomChar(string charset, byte b)
        {
            double d = (double)b * (charset.Length - 1) / 256.0;
            return charset[Convert.ToInt32(Math.Round(d))];
        }


    }
}
