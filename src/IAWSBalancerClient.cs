using Amazon.ElasticLoadBalancingV2.Model;
using System.Threading.Tasks;

namespace Sellerix.AWS.Balancer
{
    /// <summary>
    /// Interface for AWS ELBv2 client.
    /// </summary>
    public interface IAWSBalancerClient
    {
        /// <summary>
        /// Instance ID of AWS EC2 instance.
        /// </summary>
        string InstanceId { get; }
        /// <summary>
        /// Creates an HTTP header rule for the application load balancer.
        /// </summary>
        /// <see cref="https://docs.aws.amazon.com/elasticloadbalancing/latest/application/tutorial-header-based-routing.html"/>
        Task<Rule> CreateHttpHeaderRuleAsync();
        /// <summary>
        /// Creates a target group for routing in ELBv2. Assigns the instance to the target group.
        /// </summary>
        Task<string> CreateTargetGroupAndAssignInstanceAsync();
        /// <summary>
        /// Gets the ARN of the Listeners.
        /// </summary>
        Task<string> GetListenersArnAsync();
    }
}
