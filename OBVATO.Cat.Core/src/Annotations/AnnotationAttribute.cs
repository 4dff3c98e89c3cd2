namespace OBVATO.Cat.Core.Annotations;

/// <summary>
/// Describes a command parameter for the clients that list or document it; <see cref="Required"/> marks the ones a caller must give.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public sealed class AnnotationAttribute : Attribute
{
    public AnnotationAttribute(string description)
    {
        Description = description;
    }

    /// <summary>
    /// What the parameter is for, as shown to the user.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Whether the parameter must be given; false unless set.
    /// </summary>
    public bool Required { get; set; }
}
