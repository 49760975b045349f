namespace ForgeVisual;

/// <summary>How <see cref="CameraFacing"/> turns a transform toward the eye.</summary>
public enum Facing
{
    /// <summary>Takes the camera's own rotation, whatever the positions.</summary>
    Fixed,
    /// <summary>Points along the whole line from the eye to the object.</summary>
    AwayFromCamera,
    /// <summary>Turns about the vertical only, toward the eye.</summary>
    YawToCamera,
    /// <summary>Turns about the vertical only, as the camera turns round it.</summary>
    CameraTurn,
}
