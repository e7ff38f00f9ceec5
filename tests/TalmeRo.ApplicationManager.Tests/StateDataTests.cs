/*
 * Round-trips one value of each supported kind through StateData and JSON, using the serializer of
 * the stream formatter with its Version converter. It also checks that a List<int> is refused with
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeRo.ApplicationManager.Common;
using Xunit;

namespace TalmeRo.ApplicationManager.Tests
{
    public class StateDataTests
    {
        [Fact]
        public void StateDataCarriesEachSupportedTypeThroughJsonAndRefusesOthers()
        {
            var state = new object[] { null, "text", true, 42, new Version(1, 2, 3), new[] { "a", "b" }, new List<string> { "c" }, new object[] { 7 } };
            JsonSerializer serializer = AppManagerSerializationHelper.StreamMessageFormatter.JsonSerializer;

            // FromObject, then a JToken, then back to StateData, then ToObject: the same
            // conversions a call makes across JSON-RPC.
            object back = JToken.FromObject(StateData.FromObject(state), serializer).ToObject<StateData>(serializer).ToObject();

            Assert.Equal(state, back);
            Assert.Throws<NotSupportedException>(() => StateData.FromObject(new List<int> { 1 }));
        }
    }
}
