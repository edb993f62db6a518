/*
 * Declares FileExtension, a model type with no members.
 */
namespace Brimerel.ICSCommon.Model
{
    public class FileExtension
    {
    }
}
