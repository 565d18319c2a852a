// Stand-in for Windows.Foundation of the Windows Runtime, which is not available here: only the
// event handler type that the program uses.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
