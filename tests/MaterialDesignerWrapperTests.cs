using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Melmedex.MaterialDesigner.Wrapper;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class MaterialDesignerWrapperTests
    {
        // The framework's side of the callbacks: records each call it receives.
        private class Callbacks : RealProxy
        {
            public readonly List<string> Calls = new List<string>();
            public Callbacks() : base(typeof(IMDCallbackHelper)) { }
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Calls.Add(call.MethodName + "(" + string.Join(", ", call.InArgs) + ")");
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void HelperConnectsAndHostCallsBack()
        {
            var callbacks = new Callbacks();
            var helper = MaterialDesignerHelper.CreateMaterialDesignerHelper(
                (IMDCallbackHelper)callbacks.GetTransparentProxy(), null, "SpaceClaim[1]", true, null, true, "");
            Assert.Matches(@"^SpaceClaim\[\d+\]$", helper.GetPlugInInstance());

            Assert.Equal(0, helper.DoSave("model.scdoc"));
            bool assigned;
            helper.UpdateParameters(new Dictionary<string, double> { { "Density", 7.8 } }, out assigned);
            Assert.True(assigned);
            Assert.Equal(new[] { "onFileSave(model.scdoc)", "onParameterChanged(Density, 7.8)" }, callbacks.Calls);
        }
    }
}
