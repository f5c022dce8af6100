/*
 * Builds one ApplicationInfo in the constructor from the Lambda environment variables and the
 * configured stage, and hands back that same object on every call to GetApplicationInfo.
 */
using System;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Lambda.Core;

namespace Renmelor.Agent.Wrapper.Lambda
{
    /// <summary>
    /// Application info of a Lambda function, from the environment the Lambda runtime sets.
    /// </summary>
    public class LambdaApplicationInfoProvider
    {
        private readonly ApplicationInfo applicationInfo;

        public LambdaApplicationInfoProvider()
        {
            string functionName = Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_NAME");
            string region = Environment.GetEnvironmentVariable("AWS_REGION");
            // The id joins region and function name. With AWS_REGION "eu-west-1" and function
            // "orders" it is "aws:lambda:eu-west-1:orders". A missing variable is concatenated as
            // an empty string, giving for example "aws:lambda::orders".
            applicationInfo = new ApplicationInfo
            {
                applicationId = "aws:lambda:" + region + ":" + functionName,
                applicationDomainName = "API",
                applicationClassName = "AWS-Lambda",
                applicationName = functionName,
                applicationVersion = Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_VERSION"),
                applicationStage = PropertyUtils.GetProperty(ConfigurationConstants.APPLICATION_STAGE),
                applicationRuntime = "dotnet",
                applicationRuntimeVersion = Environment.Version.ToString()
            };
        }

        public ApplicationInfo GetApplicationInfo()
        {
            return applicationInfo;
        }
    }
}
