/*
 * xUnit tests of AWSBalancerClient against the in-memory ELBv2 client, whose account is static and
 * shared by every client in the process, so target groups and rules made by one test stay visible
 * to the others. Config supplies defaults for the "web" load balancer and the X-Instance-Id
 * header, and tests override only the load balancer name. The tests check the listener lookup by
 * name, the group named after the instance, and a header rule that forwards to that group, is not
 * duplicated, and takes the free priority 49999.
 */
using System.Threading.Tasks;
using Amazon;
using Amazon.ElasticLoadBalancingV2;
using Amazon.ElasticLoadBalancingV2.Model;
using Amazon.Runtime;
using Sellerix.AWS.Balancer;
using Xunit;

namespace Sellerix.AWS.Balancer.Tests
{
    // Run under stubs/run: instance i-0123456789abcdef0, load balancers "web" and "api".
    public class AWSBalancerClientTests
    {
        private const string InstanceId = "i-0123456789abcdef0";

        private class Config : IAWSBalancerConfig
        {
            public string AwsActionType { get; set; } = "forward";
            public string AwsRuleConditionField { get; set; } = "http-header";
            public string AwsAccessKeyId { get; set; }
            public string AwsSecretKeyId { get; set; }
            public string AwsRegion { get; set; } = "us-east-1";
            public string AwsHeaderName { get; set; } = "X-Instance-Id";
            public string AwsLoadBalancerName { get; set; } = "web";
            public string AwsMatcherHttpStatusCode { get; set; } = "200";
        }

        [Fact]
        public async Task GetListenersArnAsync_FindsTheNamedLoadBalancersListener()
        {
            // The stub derives a listener ARN from its load balancer ARN by turning
            // ":loadbalancer/" into ":listener/" and appending an ID, so web's listener ARN
            // contains ":listener/app/web/".
            var listenerArn = await new AWSBalancerClient(new Config()).GetListenersArnAsync();
            Assert.Contains(":listener/app/web/", listenerArn);

            var unknown = new AWSBalancerClient(new Config { AwsLoadBalancerName = "nosuch" });
            var error = await Assert.ThrowsAsync<AmazonServiceException>(unknown.GetListenersArnAsync);
            Assert.Equal("LoadBalancerNotFound", error.ErrorCode);
        }

        [Fact]
        public async Task CreateTargetGroupAndAssignInstanceAsync_NamesTheGroupAfterTheInstance()
        {
            var targetGroupArn = await new AWSBalancerClient(new Config()).CreateTargetGroupAndAssignInstanceAsync();
            // Target group ARNs are built as prefix + "targetgroup/{name}/{id}", so this shows the
            // group is named with the 19-character instance ID.
            Assert.Contains($":targetgroup/{InstanceId}/", targetGroupArn);
        }

        [Fact]
        public async Task CreateHttpHeaderRuleAsync_ForwardsTheHeaderOnceAndReturnsTheSameRuleAgain()
        {
            var client = new AWSBalancerClient(new Config());
            var rule = await client.CreateHttpHeaderRuleAsync();

            // The second call gets the same ARN because the stub hands back the stored group for a
            // name it already knows.
            Assert.Equal(await client.CreateTargetGroupAndAssignInstanceAsync(), rule.Actions[0].TargetGroupArn);
            Assert.Equal("forward", rule.Actions[0].Type.Value);
            Assert.Equal("X-Instance-Id", rule.Conditions[0].HttpHeaderConfig.HttpHeaderName);
            Assert.Equal(InstanceId, rule.Conditions[0].HttpHeaderConfig.Values[0]);

            Assert.Equal(rule.RuleArn, (await client.CreateHttpHeaderRuleAsync()).RuleArn);
            using (var elb = new AmazonElasticLoadBalancingV2Client(null, null, RegionEndpoint.USEast1))
            {
                var rules = await elb.DescribeRulesAsync(new DescribeRulesRequest { ListenerArn = await client.GetListenersArnAsync() });
                // Two rules means web's default rule plus a single header rule, so the second
                // CreateHttpHeaderRuleAsync call added none.
                Assert.Equal(2, rules.Rules.Count);

                // Every priority but 49999 is taken on api's listener, so the rule must take that one.
                var api = new AWSBalancerClient(new Config { AwsLoadBalancerName = "api" });
                var apiListenerArn = await api.GetListenersArnAsync();
                for (var priority = 2; priority < 49999; priority++)
                {
                    // The stub lists rules in insertion order, so rules.Rules[0] is the default
                    // rule, and its fixed-response action is reused for these 49,997 filler rules.
                    await elb.CreateRuleAsync(new CreateRuleRequest { ListenerArn = apiListenerArn, Priority = priority, Actions = rules.Rules[0].Actions });
                }

                // Priorities come back as strings, so the expected value is "49999" rather than a
                // number.
                Assert.Equal("49999", (await api.CreateHttpHeaderRuleAsync()).Priority);
            }
        }
    }
}
