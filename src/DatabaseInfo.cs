namespace DataAccessLayer
{
    /// <summary>
    /// The central database's address and login. Windows authentication holds until a profile
    /// or dbinfo.dat asks for a SQL login.
    /// </summary>
    public class DatabaseInfo
    {
        public DatabaseInfo()
        {
            WindowsAuthentication = true;
        }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool WindowsAuthentication { get; set; }
    }
}
