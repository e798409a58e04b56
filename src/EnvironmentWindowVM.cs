/*
 * Holds the mail address and password edited in the account dialog.
 */
namespace niconicoSeigaDownloader
{
    public class EnvironmentWindowVM
    {
        public string MailAddress { get; set; }
        public string Password { get; set; }
    }
}
