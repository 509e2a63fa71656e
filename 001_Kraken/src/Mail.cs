/// <summary>
/// Holds one mail item: id, type, payload and timestamp.
/// </summary>
public class Mail
{
    public int id;
    public MailType type;
    public MailData data;
    public int timestamp;

    public Mail()
    {
    }
}
