namespace InvasionMod.Core.Domain.Travel
{
    /// <summary>
    /// The password of the world being joined, held from the click until the game asks for it.
    /// One use: Take hands it out once, so it never answers for another world.
    /// </summary>
    public sealed class PasswordBroker
    {
        private string _password;

        /// <summary>An empty password arms nothing.</summary>
        public void Arm(string password)
        {
            _password = string.IsNullOrEmpty(password) ? null : password;
        }

        /// <summary>The armed password, or null; either way nothing stays armed.</summary>
        public string Take()
        {
            string password = _password;
            _password = null;
            return password;
        }

        public void Clear()
        {
            _password = null;
        }
    }
}
