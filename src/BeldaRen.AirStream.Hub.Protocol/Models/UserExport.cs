namespace BeldaRen.AirStream.Hub.Protocol.Models
{
    /// <summary>
    /// A user as exported to and imported from a file; the password is written only to create or change one.
    /// </summary>
    public class UserExport : IUserExport
    {
        public UserExport()
        {
        }

        /// <summary>
        /// Copies the names only; Password stays null because IUser has none.
        /// </summary>
        public UserExport(IUser user)
        {
            this.UserName = user.UserName;
            this.DisplayName = user.DisplayName;
        }

        public string UserName { get; set; }

        public string DisplayName { get; set; }

        public string Password { get; set; }
    }
}
