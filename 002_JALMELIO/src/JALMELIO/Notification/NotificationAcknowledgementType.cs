/*
 * How a notification was acknowledged: USER (1) or BACKGROUND (2).
 */
namespace JALMELIO.Notification
{
	public enum NotificationAcknowledgementType
	{
		USER = 1,
		BACKGROUND
	}
}
