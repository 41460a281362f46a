namespace InvasionMod.Core.Domain.Password
{
    /// <summary>
    /// Reglas que Valheim no documenta pero que rechazan la creacion del mundo.
    /// </summary>
    public static class WorldPasswordPolicy
    {
        /// <summary>
        /// Largo minimo de clave a usar cuando no se conoce el que exige el juego.
        /// </summary>
        public const int FallbackMinimumLength = 5;

        /// <summary>
        /// Las dos clausulas de contencion usan <see cref="string.Contains(string)"/>
        /// (ordinal, case-sensitive). Devuelve el motivo del rechazo o una validacion correcta.
        /// </summary>
        public static PasswordValidation Validate(string password, int minimumLength,
            string worldName, string worldSeedName)
        {
            // The order of the checks decides which single reason the user sees; only the first
            // failure is reported.
            if (string.IsNullOrEmpty(password))
                return PasswordValidation.Invalid("la clave esta vacia");
            if (password.Length < minimumLength)
                return PasswordValidation.Invalid(
                    $"la clave tiene {password.Length} caracteres y Valheim pide {minimumLength} o mas");
            // The check is ordinal and case-sensitive. For example, the password "Mid" is rejected
            // for the world "Midgard", but "mid" is not.
            if (!string.IsNullOrEmpty(worldName) && worldName.Contains(password))
                return PasswordValidation.Invalid(
                    $"la clave esta escrita dentro del nombre del mundo ('{worldName}'), y Valheim rechaza eso");
            // Same rule as for the world name, applied to the seed text; an empty seed skips the
            // check.
            if (!string.IsNullOrEmpty(worldSeedName) && worldSeedName.Contains(password))
                return PasswordValidation.Invalid(
                    $"la clave esta escrita dentro de la semilla del mundo ('{worldSeedName}'), y Valheim rechaza eso");
            return PasswordValidation.Valid;
        }
    }

    /// <summary>
    /// Resultado de validar una clave. Struct inmutable.
    /// </summary>
    public readonly struct PasswordValidation
    {
        public bool IsValid { get; }

        /// <summary>Motivo listo para mostrar al usuario; null si la clave es valida.</summary>
        public string Error { get; }

        private PasswordValidation(bool isValid, string error)
        {
            IsValid = isValid;
            Error = error;
        }

        public static PasswordValidation Invalid(string error) => new PasswordValidation(false, error);

        /// <summary>
        /// Error is null only on this value; every Invalid result carries a message.
        /// </summary>
        public static readonly PasswordValidation Valid = new PasswordValidation(true, null);
    }
}
