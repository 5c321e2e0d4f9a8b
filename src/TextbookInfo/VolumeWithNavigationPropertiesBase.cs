/*
 * Read model that bundles a Volume with its Textbook and, when SubjectId is set, its Subject.
 */
using Volo.Abp.Data;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

public abstract class VolumeWithNavigationPropertiesBase
{
    public Volume Volume { get; set; } = null!;

    public Textbook Textbook { get; set; } = null!;
    public Subject? Subject { get; set; } = null!;
    
    
}
