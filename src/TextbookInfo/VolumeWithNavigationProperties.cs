/*
 * Concrete, empty subclass of VolumeWithNavigationPropertiesBase with all members inherited.
 */
using Volo.Abp.Data;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

public class VolumeWithNavigationProperties : VolumeWithNavigationPropertiesBase
{
    
}
