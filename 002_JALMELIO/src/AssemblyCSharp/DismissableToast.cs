/*
 * An empty class with no members or behavior.
 */
namespace AssemblyCSharp
{
    public class DismissableToast
    {
    }
}
