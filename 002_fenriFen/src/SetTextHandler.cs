/*
 * Delegate type for any method that takes one string and returns nothing.
 */
namespace fenriFen
{
    public delegate void SetTextHandler(string str);
}
