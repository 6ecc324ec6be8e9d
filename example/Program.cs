/*
 * Command-line example that takes a load balancer name and a header name as arguments and adds
 * region and keys from the environment to build the config. It then calls the balancer client's
 * members in turn, printing the instance ID, listener ARN, target group ARN and the created rule.
 * Any exception ends the run with exit code 1 and its message on standard error. A missing
 * argument gives 2, and success gives 0.
 */
using System;
using System.Threading.Tasks;
using Amazon.Runtime;
using Sellerix.AWS.Balancer;

namespace Example
{
    /// <summary>
    /// Balancer settings from the command line and the environment.
    /// </summary>
    public class ExampleConfig : IAWSBalancerConfig
    {
        public string AwsActionType { get; set; }
        public string AwsRuleConditionField { get; set; }
        public string AwsAccessKeyId { get; set; }
        public string AwsSecretKeyId { get; set; }
        public string AwsRegion { get; set; }
        public string AwsHeaderName { get; set; }
        public string AwsLoadBalancerName { get; set; }
        public string AwsMatcherHttpStatusCode { get; set; }
    }

    /// <summary>
    /// Puts this EC2 instance behind the named load balancer, routed by the named HTTP header.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Calls each member of the client once and prints what it gives.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- LOAD_BALANCER_NAME HEADER_NAME");
                return 2;
            }

            // The region defaults to us-east-1 when AWS_REGION is unset, and the keys stay null
            // when their variables are unset. The action type, condition field and matcher code
            // are fixed.
            var config = new ExampleConfig
            {
                AwsLoadBalancerName = args[0],
                AwsHeaderName = args[1],
                AwsRegion = Environment.GetEnvironmentVariable("AWS_REGION") ?? "us-east-1",
                AwsAccessKeyId = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID"),
                AwsSecretKeyId = Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY"),
                AwsActionType = "forward",
                AwsRuleConditionField = "http-header",
                AwsMatcherHttpStatusCode = "200",
            };
            IAWSBalancerClient client = new AWSBalancerClient(config);
            try
            {
                Console.WriteLine($"instance: {client.InstanceId}");
                Console.WriteLine($"listener: {await client.GetListenersArnAsync()}");
                Console.WriteLine($"target group: {await client.CreateTargetGroupAndAssignInstanceAsync()}");
                var rule = await client.CreateHttpHeaderRuleAsync();
                // Only the first condition and the first action are read. If either list is empty,
                // the indexing throws and the catch below returns 1.
                var header = rule.Conditions[0].HttpHeaderConfig;
                Console.WriteLine($"rule: {header.HttpHeaderName}: {header.Values[0]} -> {rule.Actions[0].TargetGroupArn}");
                return 0;
            }
            catch (Exception e)
            {
                // A service error prints with its code, as in "LoadBalancerNotFound: Load balancer
                // 'x' not found" from the stub client. Any other exception, or one without a code,
                // prints its message alone.
                var code = (e as AmazonServiceException)?.ErrorCode;
                Console.Error.WriteLine(code == null ? e.Message : $"{code}: {e.Message}");
                return 1;
            }
        }
    }
}
