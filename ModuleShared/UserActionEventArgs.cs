/*
 * Event data pairing a user with an action string; UserID reads the user's UID on each access and
 * throws if User is null.
 */
namespace ModuleShared;

public class UserActionEventArgs : System.EventArgs {
    public UserActionEventArgs(SimpleUser User, string Action) {
        this.User = User;
        this.Action = Action;
    }

    public SimpleUser User { get; private set; }
    public string UserID => User.UID;
    public string Action { get; private set; }
}
