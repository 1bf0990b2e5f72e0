/*
 * Checks StreamSerializer's round trip, its wire form and how it decodes bad input. Encode turns
 * an object array into base64 of a JSON array of tagged objects, and Decode reverses that. Each
 * scalar, vector, byte array and null must come back equal and with its exact runtime type. An
 * unreadable or empty payload must decode to an empty array, and an unknown tag to a null at its
 * position.
 */
using System;
using System.Text;
using UnityEngine;
using Xunit;
using Zalritor.Net.Colyseus;

namespace Zalritor.Tests.Net
{
    [Collection("Engine")]
    public class StreamSerializerTests
    {
        [Fact]
        public void RoundTripKeepsEveryTaggedType()
        {
            var values = new object[] { 1, 2L, 1.5f, 2.5d, true, "s", new Vector3(1, 2, 3), new Quaternion(0, 0, 0, 1), new byte[] { 9, 8 }, null };
            var back = StreamSerializer.Decode(StreamSerializer.Encode(values));
            Assert.Equal(values, back);
            // The last value is null and has no type to check; IsType demands the exact type, so
            // for example 2L must come back as a long.
            for (int i = 0; i < values.Length - 1; i++) Assert.IsType(values[i].GetType(), back[i]);
        }

        [Fact]
        public void WireIsBase64OfTaggedJson()
        {
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(StreamSerializer.Encode(new object[] { 1, true })));
            // A tag of i marks an int and b a bool; the value sits under v.
            Assert.Equal("[{\"t\":\"i\",\"v\":1},{\"t\":\"b\",\"v\":true}]", json);
        }

        [Theory]
        [InlineData("not base64!", 0)]
        [InlineData("", 0)]
        public void BadPayloadDecodesToNothing(string payload, int expected)
        {
            // Neither text is valid encoded JSON, and both give an empty array instead of an
            // exception.
            Assert.Equal(expected, StreamSerializer.Decode(payload).Length);
        }

        [Fact]
        public void UnknownTagDecodesToNull()
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("[{\"t\":\"zz\",\"v\":1}]"));
            // The element with the unknown tag becomes null, and the array keeps its length.
            Assert.Equal(new object[] { null }, StreamSerializer.Decode(payload));
        }
    }
}
