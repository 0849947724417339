/*
 * Kinds of entity that learning can be keyed by, from process images to machines.
 */
namespace CyteBex.Core.Learning;

public enum LearnedEntityKind
{
    ProcessImage,
    Application,
    Device,
    RemoteHost,
    Domain,
    Port,
    User,
    Machine
}
