/// <summary>
/// Groups one internal module-name constant; the struct holds no instance data.
/// </summary>
internal struct Defines
{
    public const string ModuleName = "LOG";
}
