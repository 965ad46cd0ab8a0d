/*
 * A site address with the user name and password that CredentialHelper reads.
 */
namespace OneDriveClassifier
{
    public class SPCredentials
    {
        public string Site { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
