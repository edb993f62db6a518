/*
 * Declares the SymptomCode model, a type with no members.
 */
namespace Brimerel.ICSCommon.Model.SymptomCode
{
    public class SymptomCode
    {
    }
}
