using Aras.IOM;
using Xunit;

namespace ServerMethods.Tests
{
    public class SettingsTests
    {
        private readonly Innovator inn = Host.Program.Start();

        private void DeleteVariable(string name)
        {
            Item variable = inn.newItem("Variable", "get");
            variable.setProperty("name", name);
            variable = variable.apply();
            Assert.False(inn.applyAML("<AML><Item type='Variable' action='delete' id='" + variable.getID() + "'/></AML>").isError());
        }

        [Fact]
        public void SolrUrlIsTheVariableElseTheDefault()
        {
            Assert.Equal("http://127.0.0.1:8085", inn.applyMethod("CE_GetSolrUrl", "").getResult());
            DeleteVariable("CE_SolrURL");
            Assert.Equal("https://cecloud.example", inn.applyMethod("CE_GetSolrUrl", "").getResult());
        }

        [Fact]
        public void BatchItemCountIsTheVariableAndAnErrorWithoutIt()
        {
            Assert.Equal("50", inn.applyMethod("CE_GetBatchItemCount", "").getResult());
            DeleteVariable("CE_BatchItemCount");
            Assert.True(inn.applyMethod("CE_GetBatchItemCount", "").isError());
        }
    }
}
