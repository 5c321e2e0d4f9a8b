/*
 * The system dictionary: dictionary types, their data items and an item with its type, in plainest
 * form with the fields their repository filters name. Nothing in this code reads or writes them.
 */
using Volo.Abp.Domain.Entities;

namespace RenraTia.BasicConfiguration
{
    public class SysDictType : Entity<int>
    {
        public int ParentId { get; set; }
        public string? DictName { get; set; }
        public string? DictType { get; set; }
        public string? Status { get; set; }
        public string? Type { get; set; }
        public string? Remark { get; set; }
        public string? CustomSql { get; set; }
    }

    public class SysDictData : Entity<int>
    {
        public int ParentId { get; set; }
        public int DictSort { get; set; }
        public string? DictLabel { get; set; }
        public string? DictValue { get; set; }
        public string? DictType { get; set; }
        public string? CssClass { get; set; }
        public string? ListClass { get; set; }
        public string? IsDefault { get; set; }
        public string? Status { get; set; }
        public string? Remark { get; set; }
        public string? LangKey { get; set; }
        public int? SysDictTypeId { get; set; }
    }

    public class SysDictDataWithNavigationProperties
    {
        public SysDictData SysDictData { get; set; } = null!;
        public SysDictType? SysDictType { get; set; }
    }
}
