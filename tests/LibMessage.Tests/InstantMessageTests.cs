using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using MelviRix.Message;
using Xunit;

namespace LibMessage.Tests
{
    public class InstantMessageTests
    {
        // The test server hands GetInstantMessage's list to WCF, which writes it with the data
        // contract serializer; the client reads it back.
        [Fact]
        public void MessageListSurvivesTheWcfDataContract()
        {
            var sent = new List<InstantMessage>
            {
                new InstantMessage { MessageNo = 41, Time = new DateTime(2024, 3, 5, 8, 30, 15), Type = InstantMessageType.System,
                                     Code = InstantMessageCode.SysTestPause, ObjectID = 7, Message = "Test 7 paused" },
                new InstantMessage { MessageNo = 42, Time = new DateTime(2024, 3, 5, 8, 31, 0), Type = InstantMessageType.System,
                                     Code = InstantMessageCode.SYST_ERR_E_NO_DEVICE, ObjectID = -1, Message = null },
            };
            // The list type matches what the server returns, so the round trip covers the same
            // contract the client reads.
            var serializer = new DataContractSerializer(typeof(List<InstantMessage>));
            List<InstantMessage> received;
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, sent);
                // Rewind after writing, or ReadObject would start at the end of the stream.
                stream.Position = 0;
                received = (List<InstantMessage>)serializer.ReadObject(stream);
            }

            Assert.Equal(2, received.Count);
            Assert.Equal(41, received[0].MessageNo);
            Assert.Equal(sent[0].Time, received[0].Time);
            Assert.Equal(InstantMessageType.System, received[0].Type);
            Assert.Equal(InstantMessageCode.SysTestPause, received[0].Code);
            Assert.Equal(7, received[0].ObjectID);
            Assert.Equal("Test 7 paused", received[0].GetDisplayMessage());
            Assert.Equal(InstantMessageCode.SYST_ERR_E_NO_DEVICE, received[1].Code);
            Assert.Equal(-1, received[1].ObjectID);
            // A null Message survives the round trip and displays as an empty string, not null.
            Assert.Equal("", received[1].GetDisplayMessage());
        }

        // 017 shows an error as the helper's text for the code; panels look up titles by name.
        [Fact]
        public void ResourceHelperNamesCodesByTheirFirstSpellingAndFallsBackToTheName()
        {
            Assert.Equal("NoChannel", ResourceHelper.Helper.GetString(ErrorCode.Message3036));
            Assert.Equal("OldPasswordIncorrect", ResourceHelper.Helper.GetString(ErrorCode.NOT_EQUAL_WITH_CURRENT_PASSWORD));
            Assert.Equal("Error", ResourceHelper.Helper.GetString("IDS_Error"));
            // A name that is not in the table comes back unchanged.
            Assert.Equal("IDS_NotInTable", ResourceHelper.Helper.GetString("IDS_NotInTable"));
        }
    }
}
