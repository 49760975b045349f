// Stand-in for the game's CarryItemEquippableFirstPerson (a carried level item), written from ForgeCore's callers.
public class CarryItemEquippableFirstPerson : ItemEquippable
{
    public CarryItemEquippableFirstPerson(nint pointer) : base(pointer) { }
    public CarryItemEquippableFirstPerson() : base(0) { }

    /// <summary>The interaction the item is put down with.</summary>
    public Interact_Timed m_interactDropItem;
}

/// <summary>A held interaction and the input it is held with.</summary>
public class Interact_Timed : UnityEngine.MonoBehaviour
{
    public Interact_Timed(nint pointer) : base(pointer) { }
    public Interact_Timed() : base(0) { }

    public InputAction m_input;

    public UnityEngine.BoxCollider m_colliderToOwn;

    public float InteractDuration { get; set; }

    public string InteractionMessage { get; set; }

    public bool OnlyActiveWhenLookingStraightAt { get; set; }

    public bool RequireCollisionCheck { get; set; }

    public bool AbortOnDotOrDistanceDiff { get; set; }

    public bool IsActive { get; private set; }

    public Il2CppSystem.Action<Player.PlayerAgent, bool> OnInteractionSelected;

    public Il2CppSystem.Func<Player.PlayerAgent, bool> ExternalPlayerCanInteract;

    public Il2CppSystem.Action<float> TimerUpdated;

    public Il2CppSystem.Action OnInteractionEvaluationAbort;

    public Il2CppSystem.Action<Player.PlayerAgent> OnInteractionTriggered;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetActive(bool active) => IsActive = active;
}
