namespace ForeignMigratorCoreCommon.RemotingTransport
{
    /// <summary>
    /// Checks the login and password a client of the secure channel sends.
    /// The program that serves the channel implements it.
    /// </summary>
    public interface ICredentialsChecker
    {
        /// <summary>Throws a MigratorException when the credentials are wrong.</summary>
        void CheckCredentials(string login, string password);
    }
}
