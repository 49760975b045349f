// Stand-in for the game's sound event table AK.EVENTS, written from ForgeCore's callers: ForgeAudio reads its public
// static uint properties by reflection (name -> event id). A few ids, as the game's table has thousands.
namespace AK;

public class EVENTS : Il2CppSystem.Object
{
    public EVENTS(nint pointer) : base(pointer)
    {
    }

    public EVENTS()
    {
    }

    public static uint PLAY_UI_CLICK => 1000001u;

    public static uint PLAY_DOOR_OPEN => 1000002u;

    public static uint PLAY_ENEMY_FOOTSTEP => 1000003u;

    public static uint PLAY_ENEMY_MOVEMENT => 1000004u;

    public static uint STOP_DOOR_OPEN => 1000005u;
}
