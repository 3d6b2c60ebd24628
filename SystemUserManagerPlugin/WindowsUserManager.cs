/*
 * Implements IUserManager for Windows with plain auto properties. Each operation, including
 * GetUser and RefreshUsers, throws NotImplementedException, so any create, remove, enable,
 * disable, lookup or refresh call on the manager that PluginMain registers on Windows raises that
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SystemUserManagerPlugin
{
    public class WindowsUserManager : IUserManager
    {
        public string UserHomeBase { get; set; }
        public IEnumerable<SystemUser> Users { get; set; }

        public Task<bool> CreateUser(SystemUser User)
        {
            throw new NotImplementedException();
        }

        public Task<bool> DisableUser(SystemUser User)
        {
            throw new NotImplementedException();
        }

        public Task<bool> EnableUser(SystemUser User)
        {
            throw new NotImplementedException();
        }

        public SystemUser GetUser(string Name)
        {
            throw new NotImplementedException();
        }

        public void RefreshUsers()
        {
            throw new NotImplementedException();
        }

        public Task<bool> RemoveUser(SystemUser User, bool DeleteFiles = false)
        {
            throw new NotImplementedException();
        }
    }
}
