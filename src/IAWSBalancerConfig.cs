/*
 * Holds the credentials, region, names and rule and target group values that the balancer client
 * reads on each call.
 */
namespace Sellerix.AWS.Balancer
{
    public interface IAWSBalancerConfig
    {
        string AwsActionType { get; set; }
        string AwsRuleConditionField { get; set; }
        string AwsAccessKeyId { get; set; }
        string AwsSecretKeyId { get; set; }
        string AwsRegion { get; set; }
        string AwsHeaderName { get; set; }
        string AwsLoadBalancerName { get; set; }
        string AwsMatcherHttpStatusCode { get; set; }
    }
}
