/*
 * Concrete, empty subclass of UnitWithNavigationPropertiesBase that inherits all of its members
 * unchanged.
 */
using Volo.Abp.Data;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

public class UnitWithNavigationProperties : UnitWithNavigationPropertiesBase
{
    
}
