/*
 * Validates domain names and e-mail addresses with regular expressions. Null or empty input throws
 * before any matching. An exception during matching is logged and reported as false.
 * IsCorrectEmailName checks the part after the first @ with IsCorrectDomainName and the part
 * before it with its own pattern.
 */
using System;
using System.Text.RegularExpressions;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	public class NameRules
	{
		public static bool IsCorrectDomainName(string domainName)
		{
			if (domainName == null)
			{
				throw new ArgumentNullException("domainName");
			}
			if (domainName == string.Empty)
			{
				throw new ArgumentException("domainName");
			}
			
			try
			{
				// Requires at least two dot-separated labels of 1 to 63 letters, digits or inner
				// hyphens, so "a.b" passes while "localhost" and "-a.com" fail.
				return Regex.IsMatch(domainName, @"^[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9]){0,1}(\.[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9]){0,1}){1,}$");
			}
			catch (Exception e)
			{
				Logger.Logger.IgnoreError(e);
				
				return false;
			}
		}

		public static bool IsCorrectEmailName(string emailName)
		{
			if (emailName == null)
			{
				throw new ArgumentNullException("emailName");
			}
			if (emailName == string.Empty)
			{
				throw new ArgumentException("emailName");
			}

			try
			{
				// With no @ the whole string is checked as a local part. For "a@" the domain part
				// is empty, so IsCorrectDomainName throws ArgumentException, which the catch below
				// turns into false.
				int pos = emailName.IndexOf('@');
				if (pos >= 0)
				{
					string domainName = emailName.Substring(pos + 1);
					emailName = emailName.Remove(pos, emailName.Length - pos);
					if (!IsCorrectDomainName(domainName))
					{
						return false;
					}
				}
				return Regex.IsMatch(emailName, @"^[\w\-][\w\+\-]*(\.[\w\+\-]+)*$");
			}
			catch (Exception e)
			{
                Logger.Logger.IgnoreError(e);

				return false;
			}
		}

		public static bool IsValidEmail( string email )
		{
			if ( email == null )
			{
				throw new ArgumentNullException( "email" );
			}
			if ( email == string.Empty )
			{
				throw new ArgumentException( "email" );
			}

			try
			{
				return Regex.IsMatch( email,
									  @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$" );
			}
			catch ( Exception e )
			{
                Logger.Logger.IgnoreError(e);
				
				return false;
			}
		}

	}
}
