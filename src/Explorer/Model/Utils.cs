/*
 * Declares an empty public class with no members.
 */
namespace Explorer.Model
{
    public class Utils
    {

    }
}
