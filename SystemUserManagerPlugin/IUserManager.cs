using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SystemUserManagerPlugin
{
    public interface IUserManager
    {
        public string UserHomeBase { get; set; }
        public IEnumerable<SystemUser> Users { get; set; }

        /// <summary>
        /// Create user from the SystemUser class, returns false on fail
        /// </summary>
        public Task<bool> CreateUser(SystemUser User);
        /// <summary>
        /// Removes user, returns false on fail
        /// </summary>
        public Task<bool> RemoveUser(SystemUser User, bool DeleteFiles = false);
        /// <summary>
        /// Disables user login
        /// </summary>
        public Task<bool> DisableUser(SystemUser User);
        /// <summary>
        /// Reenables user login
        /// </summary>
        public Task<bool> EnableUser(SystemUser User);
        /// <summary>
        /// Reads all registered users on the system
        /// </summary>
        public void RefreshUsers();
        /// <summary>
        /// Returns SystemUser by name, or null if it can't be found
        /// </summary>
        public SystemUser GetUser(string Name);
    }
}
