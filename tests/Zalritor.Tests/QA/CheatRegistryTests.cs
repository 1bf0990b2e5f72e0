/*
 * Checks the return of CheatRegistry.Invoke: null for a null or unknown id, and for a throwing
 * cheat a result object whose success, name, reason, exception and message properties are read by
 * reflection. The throwing probe is registered for one test and cleared in a finally.
 */
using System.Reflection;
using Xunit;
using Zalritor.QA;

namespace Zalritor.Tests.QA;

[Collection("Engine")]
public class CheatRegistryTests
{
    static object Field(object result, string name) => result.GetType().GetProperty(name).GetValue(result);

    static void Throws() => throw new InvalidOperationException("probe failed");

    [Fact]
    public void EmptyAndUnknownIdsGiveNull()
    {
        Assert.Null(CheatRegistry.Invoke(null));
        Assert.Null(CheatRegistry.Invoke("nope"));
    }

    [Fact]
    public void ThrowingCheatReportsTheGameExceptionNotTheReflectionWrapper()
    {
        CheatRegistry.KnownCheats();
        // The probe throws through MethodInfo.Invoke, which wraps the exception in a
        // TargetInvocationException; the asserts expect the inner type name and message.
        CheatRegistry.Register("qaThrows", () =>
            typeof(CheatRegistryTests).GetMethod(nameof(Throws), BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        try
        {
            var result = CheatRegistry.Invoke("qaThrows");
            Assert.Equal(false, Field(result, "success"));
            Assert.Equal("qaThrows", Field(result, "name"));
            Assert.Equal("cheat-threw", Field(result, "reason"));
            Assert.Equal("InvalidOperationException", Field(result, "exception"));
            Assert.Equal("probe failed", Field(result, "message"));
        }
        finally
        {
            // Clearing in finally removes the probe even when an assert fails, so it cannot leak
            // into later tests.
            CheatRegistry.ClearForTests();
        }
    }
}
