/*
 * Event data wrapping one user, with UserID reading that user's UID on each access.
 */
namespace ModuleShared;

public class UserEventArgs : System.EventArgs {
    public UserEventArgs(SimpleUser User) {
        this.User = User;
    }

    public SimpleUser User { get; private set; }
    public string UserID => User.UID;
}
