/// <summary>
/// Mail kinds; GENERIC_MAIL, with value 1, is the only member.
/// </summary>
public enum MailType
{
    GENERIC_MAIL = 1
}
