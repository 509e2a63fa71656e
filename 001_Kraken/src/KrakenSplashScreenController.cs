/*
 * Screen controller that adds no members to its base controller.
 */
using JALMELIO;

public class KrakenSplashScreenController : BaseKrakenScreenController
{
}
