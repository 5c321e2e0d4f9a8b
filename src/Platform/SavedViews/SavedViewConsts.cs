/*
 * Limits for saved page views: key and name lengths, query text length, and at most 30 views per
 * page.
 */
namespace RenraTia.Platform.SavedViews
{
    public static class SavedViewConsts
    {
        public const int PageKeyMaxLength = 64;
        public const int NameMaxLength = 50;
        public const int QueryStringMaxLength = 2000;
        public const int MaxPerPage = 30;
    }
}
