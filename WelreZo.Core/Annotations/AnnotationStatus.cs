/*
 * Enumerates the three states a column annotation can be in.
 */
namespace WelreZo.Core.Annotations;

public enum AnnotationStatus
{
    Flagged,
    Confirmed,
    Dismissed
}
