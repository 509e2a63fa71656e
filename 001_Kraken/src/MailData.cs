/// <summary>
/// Holds one message's sender, text, read and reply flags and an optional parent message, and
/// lazily builds emoji-replaced copies of subject and message.
/// </summary>
public class MailData
{
    public int senderUserId;
    public string senderUsername;

    public string subject;
    public string message;

    public bool read;
    public bool replied;

    public int timestamp;

    public MailData parentMessage;

    public MailData()
    {
    }

    string _formattedSubject;
    public string FormattedSubject
    {
        get
        {
            // The result is cached on first read, so later changes to subject are not picked up by
            // this property.
            if (_formattedSubject == null)
            {
                _formattedSubject = SingletonBehaviour<StringContainerController>.Instance.emojiStringContainer.ReplaceEmoji(subject);
            }
            return _formattedSubject;
        }
    }

    string _formattedMessage;
    public string FormattedMessage
    {
        get
        {
            if (_formattedMessage == null)
            {
                _formattedMessage = SingletonBehaviour<StringContainerController>.Instance.emojiStringContainer.ReplaceEmoji(message);
            }
            return _formattedMessage;
        }
    }
}
