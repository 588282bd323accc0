/*
 * A member-less internal base; derived inputs inherit JSON serialization from
 * AbstractSerializableData.
 */
namespace Melmedex.Rsm.Web.Data.Inputs
{
    abstract class AbstractDiagnosticOperationData : AbstractSerializableData
    {}
}
