// Stand-in for the AWS SDK's AmazonElasticLoadBalancingV2Client (package AWSSDK.ElasticLoadBalancingV2,
// which no registry here serves) and for the ELBv2 service behind it. Every client of a process works
// on one in-memory account holding one application load balancer for each name in the environment
// variable ELBV2_LOAD_BALANCERS (comma-separated), each with one listener and its default rule.
// Keys are not checked: there is no sign-in service here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Amazon.ElasticLoadBalancingV2.Model;
using Amazon.Runtime;

namespace Amazon.ElasticLoadBalancingV2
{
    public class ActionTypeEnum : ConstantClass
    {
        /// <summary>
        /// Only FixedResponse is declared here, while the SDK's ActionTypeEnum also has Forward,
        /// Redirect and the authenticate actions as fields.
        /// </summary>
        public static readonly ActionTypeEnum FixedResponse = new ActionTypeEnum("fixed-response");

        public ActionTypeEnum(string value) : base(value)
        {
        }

        public static implicit operator ActionTypeEnum(string value)
        {
            return FindValue<ActionTypeEnum>(value);
        }
    }

    public class ProtocolEnum : ConstantClass
    {
        public static readonly ProtocolEnum HTTP = new ProtocolEnum("HTTP");

        public ProtocolEnum(string value) : base(value)
        {
        }
    }

    public class AmazonElasticLoadBalancingV2Client : IDisposable
    {
        private const string AccountId = "123456789012";
        private static readonly Regex TargetGroupName = new Regex("^[A-Za-z0-9]([A-Za-z0-9-]{0,30}[A-Za-z0-9])?$");
        private static readonly object Lock = new object();
        private static List<LoadBalancer> _loadBalancers;
        private static readonly Dictionary<Listener, List<Rule>> Rules = new Dictionary<Listener, List<Rule>>();
        private static readonly Dictionary<TargetGroup, HashSet<string>> Targets = new Dictionary<TargetGroup, HashSet<string>>();
        private readonly string _arnPrefix;

        public AmazonElasticLoadBalancingV2Client(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
            _arnPrefix = $"arn:aws:elasticloadbalancing:{region.SystemName}:{AccountId}:";
            lock (Lock)
            {
                if (_loadBalancers != null)
                {
                    return;
                }

                var names = (Environment.GetEnvironmentVariable("ELBV2_LOAD_BALANCERS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                _loadBalancers = names.Select(name => new LoadBalancer { LoadBalancerName = name, LoadBalancerArn = $"{_arnPrefix}loadbalancer/app/{name}/{NewId()}" }).ToList();
                foreach (var loadBalancer in _loadBalancers)
                {
                    var listener = new Listener { LoadBalancerArn = loadBalancer.LoadBalancerArn, ListenerArn = ChildArn(loadBalancer.LoadBalancerArn, "loadbalancer", "listener") };
                    var defaultRule = new Rule
                    {
                        RuleArn = ChildArn(listener.ListenerArn, "listener", "listener-rule"),
                        Priority = "default",
                        Conditions = new List<RuleCondition>(),
                        Actions = new List<Model.Action> { new Model.Action { Type = ActionTypeEnum.FixedResponse } },
                    };
                    Rules[listener] = new List<Rule> { defaultRule };
                }
            }
        }

        /// <summary>
        /// Null Names throws NullReferenceException here, while the service then lists every load
        /// balancer.
        /// </summary>
        public Task<DescribeLoadBalancersResponse> DescribeLoadBalancersAsync(DescribeLoadBalancersRequest request)
        {
            return Answer(() => new DescribeLoadBalancersResponse
            {
                LoadBalancers = request.Names.Select(name => _loadBalancers.FirstOrDefault(l => l.LoadBalancerName == name)
                    ?? throw Error("LoadBalancerNotFound", $"Load balancer '{name}' not found")).ToList(),
            });
        }

        /// <summary>
        /// An unknown load balancer ARN gives an empty list here, where the service fails with
        /// LoadBalancerNotFound.
        /// </summary>
        public Task<DescribeListenersResponse> DescribeListenersAsync(DescribeListenersRequest request)
        {
            return Answer(() => new DescribeListenersResponse { Listeners = Rules.Keys.Where(l => l.LoadBalancerArn == request.LoadBalancerArn).ToList() });
        }

        public Task<DescribeRulesResponse> DescribeRulesAsync(DescribeRulesRequest request)
        {
            return Answer(() => new DescribeRulesResponse { Rules = RulesOf(request.ListenerArn).ToList() });
        }

        /// <summary>
        /// Port, Protocol, VpcId and Matcher are ignored, and a known name returns the stored
        /// group. The service returns it only for matching settings and otherwise fails with
        /// DuplicateTargetGroupName.
        /// </summary>
        public Task<CreateTargetGroupResponse> CreateTargetGroupAsync(CreateTargetGroupRequest request)
        {
            return Answer(() =>
            {
                if (!TargetGroupName.IsMatch(request.Name ?? ""))
                {
                    throw Error("ValidationError", $"Target group name '{request.Name}' is not valid");
                }

                var group = Targets.Keys.FirstOrDefault(g => g.TargetGroupName == request.Name);
                if (group == null)
                {
                    group = new TargetGroup { TargetGroupName = request.Name, TargetGroupArn = $"{_arnPrefix}targetgroup/{request.Name}/{NewId()}" };
                    Targets[group] = new HashSet<string>();
                }

                return new CreateTargetGroupResponse { TargetGroups = new List<TargetGroup> { group } };
            });
        }

        public Task<RegisterTargetsResponse> RegisterTargetsAsync(RegisterTargetsRequest request)
        {
            return Answer(() =>
            {
                var targets = Targets.FirstOrDefault(g => g.Key.TargetGroupArn == request.TargetGroupArn).Value
                    ?? throw Error("TargetGroupNotFound", $"Target group '{request.TargetGroupArn}' not found");
                // Any target ID is accepted here, where the service fails with InvalidTarget for
                // an instance it does not find.
                targets.UnionWith(request.Targets.Select(t => t.Id));
                return new RegisterTargetsResponse();
            });
        }

        public Task<CreateRuleResponse> CreateRuleAsync(CreateRuleRequest request)
        {
            return Answer(() =>
            {
                var rules = RulesOf(request.ListenerArn);
                // Priority is not checked against the service's range of 1 to 50000.
                var priority = request.Priority.ToString();
                if (rules.Any(r => r.Priority == priority))
                {
                    throw Error("PriorityInUse", $"Priority '{priority}' is currently in use");
                }

                var rule = new Rule
                {
                    RuleArn = ChildArn(request.ListenerArn, "listener", "listener-rule"),
                    Priority = priority,
                    Actions = request.Actions,
                    Conditions = request.Conditions,
                };
                rules.Add(rule);
                return new CreateRuleResponse { Rules = new List<Rule> { rule } };
            });
        }

        public void Dispose()
        {
        }

        private static List<Rule> RulesOf(string listenerArn)
        {
            return Rules.FirstOrDefault(l => l.Key.ListenerArn == listenerArn).Value
                ?? throw Error("ListenerNotFound", $"Listener '{listenerArn}' not found");
        }

        // Answers under the account's lock with status OK; a service error comes back as a faulted task.
        private static Task<T> Answer<T>(Func<T> answer) where T : AmazonWebServiceResponse
        {
            try
            {
                lock (Lock)
                {
                    var response = answer();
                    response.HttpStatusCode = HttpStatusCode.OK;
                    return Task.FromResult(response);
                }
            }
            catch (AmazonServiceException e)
            {
                return Task.FromException<T>(e);
            }
        }

        private static AmazonServiceException Error(string code, string message)
        {
            // The SDK throws per-code subclasses such as LoadBalancerNotFoundException, but this
            // stub throws the base class with the same ErrorCode.
            return new AmazonServiceException(message, ErrorType.Sender, code, Guid.NewGuid().ToString(), HttpStatusCode.BadRequest);
        }

        private static string ChildArn(string parentArn, string parentType, string childType)
        {
            return parentArn.Replace($":{parentType}/", $":{childType}/") + "/" + NewId();
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }
    }
}
