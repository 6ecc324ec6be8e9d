/*
 * Registers the running EC2 instance behind an application load balancer and routes requests to it
 * when a configured header carries its instance ID. CreateHttpHeaderRuleAsync drives the flow. It
 * resolves a listener through GetListenersArnAsync, reads that listener's rules and gets a target
 * group holding the instance from CreateTargetGroupAndAssignInstanceAsync. It then returns a
 * matching rule or creates one at a random unused priority. Each public method builds and disposes
 * its own ELBv2 client from the shared config, and logs and throws on any non-OK response.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Amazon;
using Amazon.ElasticLoadBalancingV2;
using Amazon.ElasticLoadBalancingV2.Model;
using Amazon.Util;
using Sellerix.Logger;


namespace Sellerix.AWS.Balancer
{
    /// <summary>
    /// Client for AWS ELBv2.
    /// </summary>
    public class AWSBalancerClient : IAWSBalancerClient
    {
        /// <summary>
        /// Supplies the credentials, region and load balancer name, plus the values put into target
        /// group and rule requests; it is read again on each call.
        /// </summary>
        private readonly IAWSBalancerConfig _balancerConfig;
        /// <summary>
        /// Instance ID of AWS EC2 instance.
        /// </summary>
        public string InstanceId => EC2InstanceMetadata.InstanceId;

        /// <summary>
        /// Initializes AWSBalancerClient. 
        /// </summary>
        /// <param name="config">Config <see cref="IAWSBalancerConfig"/>.</param>
        public AWSBalancerClient(IAWSBalancerConfig config)
        {
            _balancerConfig = config;
        }

        /// <summary>
        /// Initializes Elastic Load Balancer v2.
        /// </summary>
        /// <param name="balancerConfig">Balancer config.</param>
        private AmazonElasticLoadBalancingV2Client ElbInit(IAWSBalancerConfig balancerConfig)
        {
            // Builds a new client from the configured access key, secret key and region, resolved
            // by its system name such as "eu-west-1". Callers wrap it in using, so it is disposed
            // when each method ends.
            return new AmazonElasticLoadBalancingV2Client(balancerConfig.AwsAccessKeyId, balancerConfig.AwsSecretKeyId, RegionEndpoint.GetBySystemName(balancerConfig.AwsRegion));
        }

        /// <summary>
        /// Creates an HTTP header rule for the application load balancer.
        /// </summary>
        /// <see cref="https://docs.aws.amazon.com/elasticloadbalancing/latest/application/tutorial-header-based-routing.html"/>
        public async Task<Rule> CreateHttpHeaderRuleAsync()
        {
            // The nested calls below open their own clients, so up to three clients exist during
            // one call.
            using (var client = ElbInit(_balancerConfig))
            {
                // Uses the first listener of the configured load balancer.
                var listenerArn = await GetListenersArnAsync();

                var describeRuleRequest = new DescribeRulesRequest()
                {
                    ListenerArn = listenerArn,
                };

                var describeRulesResponse = await client.DescribeRulesAsync(describeRuleRequest);
                if (describeRulesResponse.HttpStatusCode != HttpStatusCode.OK)
                {
                    var message = $"Failed to describe Http header rules - Http status code: {describeRulesResponse.HttpStatusCode}.";
                    Log.Error(message);
                    throw new System.Exception(message);
                }

                // Runs before the existence check, so the target group and registration requests
                // are sent on every call, even when a matching rule already exists. The returned
                // ARN is what existing rules are matched against.
                var targetGroupArn = await CreateTargetGroupAndAssignInstanceAsync();

                foreach (var rule in describeRulesResponse.Rules)
                {
                    // Because && short-circuits, the condition is only read for rules whose first
                    // action forwards to this instance's group. A match also needs the first
                    // header value of the first condition to equal this instance's ID.
                    if (string.Compare(rule.Actions[0].TargetGroupArn, targetGroupArn, System.StringComparison.Ordinal) == 0 &&
                        string.Compare(rule.Conditions[0].HttpHeaderConfig.Values[0], InstanceId, System.StringComparison.Ordinal) == 0)
                    {
                        Log.Info($"Rule already exists: Target Group Arn = {rule.Actions[0].TargetGroupArn}, Rule Config Value = {rule.Conditions[0].HttpHeaderConfig.Values[0]}.");
                        // Returning the existing rule keeps repeated calls for the same instance
                        // from adding duplicate rules.
                        return rule;
                    }
                }

                // Requests whose configured header equals this instance's ID are the ones this
                // rule matches.
                var httpHeaderRuleConfig = new HttpHeaderConditionConfig
                {
                    HttpHeaderName = _balancerConfig.AwsHeaderName,
                    Values = new List<string>(new[] { InstanceId }),
                };

                // Candidates are 2 to 49999, since Range(2, 49998) yields 49998 values. Priorities
                // already in use are removed, and a non-numeric priority maps to 0, which is
                // outside the range. Example: rules at 2 and 5 leave 3, 4, 6 and onward. If every
                // candidate is taken, Next(0) returns 0 and indexing the empty list throws.
                var freePriorities = Enumerable.Range(2, 49998).Except(describeRulesResponse.Rules.Select(rule => int.TryParse(rule.Priority, out var priority) ? priority : 0)).ToList();
                var createRuleRequest = new CreateRuleRequest
                {
                    Actions = new List<Amazon.ElasticLoadBalancingV2.Model.Action>
                    {
                        new Amazon.ElasticLoadBalancingV2.Model.Action
                        {
                            // Forwards to the instance's target group, using the action type from
                            // config.
                            TargetGroupArn = targetGroupArn,
                            Type = _balancerConfig.AwsActionType,
                        },
                    },
                    Conditions = new List<RuleCondition>
                    {
                        new RuleCondition
                        {
                            // The condition field comes from config and is paired with the header
                            // config built above.
                            Field = _balancerConfig.AwsRuleConditionField,
                            HttpHeaderConfig = httpHeaderRuleConfig,
                        },
                    },
                    ListenerArn = listenerArn,
                    Priority = freePriorities[new System.Random().Next(freePriorities.Count)]
                };

                var createRulesResponse = await client.CreateRuleAsync(createRuleRequest);
                if (createRulesResponse.HttpStatusCode != HttpStatusCode.OK)
                {
                    var message = $"Failed to create Http header rule - Http status code: {createRulesResponse.HttpStatusCode}.";
                    Log.Error(message);
                    throw new System.Exception(message);
                }

                // Taken as the rule just created.
                return createRulesResponse.Rules.Last();
            }
        }

        /// <summary>
        /// Creates a target group for routing in ELBv2. Assigns the instance to the target group.
        /// </summary>
        public async Task<string> CreateTargetGroupAndAssignInstanceAsync()
        {
            using (var client = ElbInit(_balancerConfig))
            {
                // Names the group after the instance ID, or an empty string when that is null. It
                // uses HTTP on port 80, in the VPC of the last network interface reported by
                // instance metadata. The matcher sets which health check status codes count as
                // healthy.
                var createTargetGroupRequest = new CreateTargetGroupRequest
                {
                    Name = InstanceId ?? "",
                    Port = 80,
                    Protocol = ProtocolEnum.HTTP,
                    VpcId = EC2InstanceMetadata.NetworkInterfaces.Last().VpcId,
                    Matcher = new Matcher
                    {
                        HttpCode = _balancerConfig.AwsMatcherHttpStatusCode
                    }
                };

                var createTargetGroupResponse = await client.CreateTargetGroupAsync(createTargetGroupRequest);
                if (createTargetGroupResponse.HttpStatusCode == HttpStatusCode.OK)
                {
                    // The target is registered only after the group is created, using the ARN of
                    // the last group in the response.
                    var registerTargetsRequest = new RegisterTargetsRequest
                    {
                        TargetGroupArn = createTargetGroupResponse.TargetGroups.Last().TargetGroupArn,
                        Targets = new List<TargetDescription>
                        {
                            new TargetDescription
                            {
                                // No port is given, so the target uses the group's port 80.
                                Id = InstanceId,
                            }
                        }
                    };

                    var registerTargetsResponse = await client.RegisterTargetsAsync(registerTargetsRequest);
                    if (registerTargetsResponse.HttpStatusCode != HttpStatusCode.OK)
                    {
                        var message = $"Failed to register targets - Http status code: {registerTargetsResponse.HttpStatusCode}.";
                        Log.Error(message);
                        throw new System.Exception(message);
                    }
                }
                else
                {
                    Log.Error($"Failed to create targets group - Http status code: {createTargetGroupResponse.HttpStatusCode}.");
                    throw new System.Exception($"Failed to create targets group - Http status code: {createTargetGroupResponse.HttpStatusCode}.");
                }

                // Returns the same ARN that the instance was registered under.
                return createTargetGroupResponse.TargetGroups.Last().TargetGroupArn;
            }
        }

        /// <summary>
        /// Gets the ARN of the Listeners.
        /// </summary>
        public async Task<string> GetListenersArnAsync()
        {
            using (var client = ElbInit(_balancerConfig))
            {
                // Looks up exactly one load balancer by its configured name.
                var describeLoadBalancerRequest = new DescribeLoadBalancersRequest
                {
                    Names = new List<string>(new[] { _balancerConfig.AwsLoadBalancerName }),
                };

                var describeLoadBalancerResponse = await client.DescribeLoadBalancersAsync(describeLoadBalancerRequest);
                if (describeLoadBalancerResponse.HttpStatusCode != HttpStatusCode.OK)
                {
                    Log.Error($"Failed to describe LoadBalancers - Http status code: {describeLoadBalancerResponse.HttpStatusCode}.");
                    throw new System.Exception($"Failed to describe LoadBalancers - Http status code: {describeLoadBalancerResponse.HttpStatusCode}.");
                }

                // Uses the first load balancer returned, which is the named one because only one
                // name was requested.
                var describeListenerRequest = new DescribeListenersRequest
                {
                    LoadBalancerArn = describeLoadBalancerResponse.LoadBalancers[0].LoadBalancerArn,
                };
                var describeListenerResponse = await client.DescribeListenersAsync(describeListenerRequest);
                if (describeListenerResponse.HttpStatusCode != HttpStatusCode.OK)
                {
                    Log.Error($"Failed to describe Listener - Http status code: {describeListenerResponse.HttpStatusCode}.");
                    throw new System.Exception($"Failed to describe Listener - Http status code: {describeListenerResponse.HttpStatusCode}.");
                }

                // Returns the first listener in the response. If the balancer has several
                // listeners, the one chosen depends on the order of that response.
                return describeListenerResponse.Listeners[0].ListenerArn;
            }
        }
    }
}
