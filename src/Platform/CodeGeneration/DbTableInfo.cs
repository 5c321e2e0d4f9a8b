/*
 * One database table as ICodeGenerationSchemaReader returns it, in plainest form: nothing in this
 * code implements the reader.
 */
namespace RenraTia.Platform.CodeGeneration
{
    public class DbTableInfo
    {
    }
}
