// Stand-in for the model classes of the AWS SDK's AWSSDK.ElasticLoadBalancingV2 package:
// only the members that this project calls, and those the stand-in client needs to find things.
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.ElasticLoadBalancingV2.Model
{
    public class LoadBalancer
    {
        public string LoadBalancerArn { get; set; }
        public string LoadBalancerName { get; set; }
    }

    public class Listener
    {
        public string ListenerArn { get; set; }
        public string LoadBalancerArn { get; set; }
    }

    public class TargetGroup
    {
        public string TargetGroupArn { get; set; }
        public string TargetGroupName { get; set; }
    }

    public class Matcher
    {
        public string HttpCode { get; set; }
    }

    public class TargetDescription
    {
        public string Id { get; set; }
    }

    public class Action
    {
        public string TargetGroupArn { get; set; }
        public ActionTypeEnum Type { get; set; }
    }

    public class HttpHeaderConditionConfig
    {
        public string HttpHeaderName { get; set; }
        public List<string> Values { get; set; }
    }

    public class RuleCondition
    {
        public string Field { get; set; }
        public HttpHeaderConditionConfig HttpHeaderConfig { get; set; }
    }

    public class Rule
    {
        public string RuleArn { get; set; }
        public string Priority { get; set; }
        public List<Action> Actions { get; set; }
        public List<RuleCondition> Conditions { get; set; }
    }

    public class DescribeLoadBalancersRequest
    {
        public List<string> Names { get; set; }
    }

    public class DescribeLoadBalancersResponse : AmazonWebServiceResponse
    {
        public List<LoadBalancer> LoadBalancers { get; set; }
    }

    public class DescribeListenersRequest
    {
        public string LoadBalancerArn { get; set; }
    }

    public class DescribeListenersResponse : AmazonWebServiceResponse
    {
        public List<Listener> Listeners { get; set; }
    }

    public class DescribeRulesRequest
    {
        public string ListenerArn { get; set; }
    }

    public class DescribeRulesResponse : AmazonWebServiceResponse
    {
        public List<Rule> Rules { get; set; }
    }

    public class CreateTargetGroupRequest
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public ProtocolEnum Protocol { get; set; }
        public string VpcId { get; set; }
        public Matcher Matcher { get; set; }
    }

    public class CreateTargetGroupResponse : AmazonWebServiceResponse
    {
        public List<TargetGroup> TargetGroups { get; set; }
    }

    public class RegisterTargetsRequest
    {
        public string TargetGroupArn { get; set; }
        public List<TargetDescription> Targets { get; set; }
    }

    public class RegisterTargetsResponse : AmazonWebServiceResponse
    {
    }

    public class CreateRuleRequest
    {
        public List<Action> Actions { get; set; }
        public List<RuleCondition> Conditions { get; set; }
        public string ListenerArn { get; set; }
        public int Priority { get; set; }
    }

    public class CreateRuleResponse : AmazonWebServiceResponse
    {
        public List<Rule> Rules { get; set; }
    }
}
