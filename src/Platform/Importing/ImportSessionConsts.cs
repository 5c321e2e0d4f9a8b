/*
 * Character limits for import session fields: scene, file name, error, summary and error message.
 */
namespace RenraTia.Platform.Importing
{
    public static class ImportSessionConsts
    {
        public const int SceneMaxLength = 64;
        public const int FileNameMaxLength = 256;
        public const int ErrorMaxLength = 1000;
        public const int SummaryMaxLength = 500;
        public const int ErrorMessageMaxLength = 1000;
    }
}
