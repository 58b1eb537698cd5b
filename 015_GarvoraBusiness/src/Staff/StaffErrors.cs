namespace Garvora.Business.Staff
{
    /// <summary>
    /// Коды ошибок staff → вид ошибки. Код — имя от сервера (error/reason);
    /// вместо «что-то пошло не так» показывается известная причина.
    /// </summary>
    public static class StaffErrors
    {
        /// <summary>
        /// Codes are matched exactly and are case-sensitive; unknown codes fall back to Generic.
        /// </summary>
        public static StaffErrorKind Kind(string code) => code switch
        {
            "" or null => StaffErrorKind.NoNetwork,
            "owner_only" => StaffErrorKind.OwnerOnly,
            "weak_password" => StaffErrorKind.WeakPassword,
            "invalid_email" => StaffErrorKind.InvalidEmail,
            "email_already_employee" => StaffErrorKind.EmailAlreadyEmployee,
            "email_already_registered" => StaffErrorKind.EmailRegistered,
            "employee_limit_reached" => StaffErrorKind.Limit,
            "cannot_add_self" => StaffErrorKind.CannotAddSelf,
            "no_login" => StaffErrorKind.NoLogin,  // у сотрудника нет входа — приглашать некого
            "mail_failed" or "mail_not_supported" or "invite_not_supported_on_yc" => StaffErrorKind.MailFailed,
            _ => StaffErrorKind.Generic,
        };
    }
}
