/*
 * Declares a delegate type for handlers taking a sender and ItemDataEventArgs.
 */
namespace IXVALIN
{
    public delegate void ItemDataEventHandler(object sender, ItemDataEventArgs e);
}
