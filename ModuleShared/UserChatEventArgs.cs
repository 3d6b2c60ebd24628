/*
 * Event data pairing a user with a chat message; UserID reads the user's UID on each access and
 * throws if User is null.
 */
namespace ModuleShared;

public class UserChatEventArgs : System.EventArgs {
    public UserChatEventArgs(SimpleUser User, string Message) {
        this.User = User;
        this.Message = Message;
    }

    public SimpleUser User { get; private set; }
    public string UserID => User.UID;
    public string Message { get; private set; }
}
