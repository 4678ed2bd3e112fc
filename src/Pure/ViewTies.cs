/*
 * Tracks which vault and store a view shows, and clears drag, press and selection whenever that
 * pair changes.
 */
namespace Hoard.Pure;

public sealed class ViewTies
{
    public ulong Token { get; private set; }
    public long StoreId { get; private set; } = -1;

    public ulong Drag;
    public ulong Press;
    public ulong Selected;

    public int ClaimSelected = -1;

    public ViewShift Show(ulong token, long storeId)
    {
        if (token == Token && storeId == StoreId) return ViewShift.Same;
        // For example, Filled means the token is unchanged but the store id goes from -1 to a real
        // one.
        var shift = Token == 0 || token == 0 ? ViewShift.First
                  : token == Token && StoreId == -1 ? ViewShift.Filled
                  : ViewShift.Other;
        Reset(token, storeId);
        return shift;
    }

    public void Reset(ulong token, long storeId)
    {
        Token = token;
        StoreId = storeId;
        Drag = Press = Selected = 0;
        ClaimSelected = -1;
    }
}
