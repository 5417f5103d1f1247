/*
 * Maps an origin tag to whether touching is denied, allowed or needs approval.
 */
namespace Veldetix.Perception;

public static class TouchPermissionPolicy
{
    /// <summary>
    /// Unlisted tags, including undefined enum values, require approval.
    /// </summary>
    public static TouchDecision Check(OriginTag origin) => origin switch
    {
        OriginTag.Frozen    => TouchDecision.Denied,
        OriginTag.AiCreated => TouchDecision.Allowed,
        OriginTag.Speculative => TouchDecision.Allowed,
        _ => TouchDecision.RequiresApproval,
    };
}
