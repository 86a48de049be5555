/*
 * Message carrying a boolean value, sent through the toolkit's messaging to signal sign-out.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace SolbeZo.ViewModel;
internal class SignOutMsg : ValueChangedMessage<bool>
{
    public SignOutMsg(bool value) : base(value) { }
}
