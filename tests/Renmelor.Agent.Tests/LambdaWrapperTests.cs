using System.Linq;
using System.Text.Json;
using Renmelor.Agent.Tests.Support;
using Xunit;

namespace Renmelor.Agent.Tests
{
    [Collection(AgentCollection.Name)]
    public class LambdaWrapperTests
    {
        private readonly AgentFixture fixture;

        public LambdaWrapperTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void EchoInvocationReachesTheCollectorAsRootSpanAndInvocation()
        {
            InvocationResult result = LambdaInvoker.Invoke(fixture, "Echo", "{\"hello\":\"world\"}");

            Assert.Null(result.Exception);
            Assert.Equal("{\"hello\":\"world\"}", ((JsonElement)result.Response).GetRawText());
            JsonElement root = Assert.Single(result.Items, item => Text(item, "type") == "Span" && string.IsNullOrEmpty(Text(item, "parentSpanId")));
            JsonElement invocation = Assert.Single(result.Items, item => Text(item, "type") == "Invocation");
            Assert.Equal("renmelor-tests-function", Text(root, "operationName"));
            Assert.Equal(Text(root, "traceId"), Text(invocation, "traceId"));
            Assert.Equal(Text(root, "spanId"), Text(invocation, "spanId"));
            Assert.Equal("renmelor-tests-function", Text(invocation, "applicationName"));
        }

        private static string Text(JsonElement item, string name)
        {
            JsonElement value;
            return item.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
