// Stand-in for the game (not the real game): the platform user id attached to map pins.
namespace Splatform
{
    public struct PlatformUserID
    {
    }
}
