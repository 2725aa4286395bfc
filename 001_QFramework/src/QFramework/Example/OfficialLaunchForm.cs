namespace QFramework.Example
{
    /// <summary>
    ///     Official launch form base shared by login and register. It owns
    ///     every field on the panel, so one call hides every password.
    /// </summary>
    public abstract class OfficialLaunchForm : SteamLaunchForm
    {
        /// <summary>
        ///     Hides passwords on the shared official login/register panel while
        ///     preserving entered values.
        /// </summary>
        public void HidePasswords()
        {
            // Values are kept; only masking and the eye icons are reset on every field of the
            // panel.
            foreach (var field in Fields)
            {
                field.HidePassword();
            }
        }
    }
}
