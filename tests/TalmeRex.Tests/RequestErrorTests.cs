/*
 * Checks the statuses returned when the provider gives no answer. With nothing listening, a
 * request that reaches the network ends as SUBSYTEM_EXCEPTION, so every other status here shows a
 * check made before sending. The last test binds its own silent listener to the provider address
 * to produce a timeout.
 */
using System.Net;
using System.Net.Sockets;
using Maritz.MMS.Entities.Participant;
using MarsFramework;
using Xunit;
using static TalmeRex.Tests.Gateway;

namespace TalmeRex.Tests
{
    /// <summary>
    /// Requests that fail before or without an answer from the provider; none is running here
    /// </summary>
    public class RequestErrorTests
    {
        private readonly TalmeRexPointBankService service = new TalmeRexPointBankService();

        [Fact]
        public void MissingAccountIdentifierOrPinIsAParticipantError()
        {
            // A whitespace-only identifier counts as missing.
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, service.PointBalance(Call(new ParticipantIdentity { accountIdentifier = " " })).status);
            // AccountInfo without a password fails, although PointBalance needs none.
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, service.AccountInfo(Call(new ParticipantIdentity { accountIdentifier = "700100200" })).status);
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, service.Demographics(Call(new ParticipantIdentity { accountPassword = "4821" })).status);
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, service.RedeemPoints(Call(Redemption("700100200", "", 10, OrderItem("1", "1", "Lamp")))).status);
        }

        [Fact]
        public void NonNumericQuantityIsADataValidationError()
        {
            // The quantity must parse as a number.
            AssertStatus(ErrorFields.DATA_VALIDATION_ERROR, service.RedeemPoints(Call(Redemption("700100200", "4821", 10, OrderItem("1", "two", "Lamp")))).status);
        }

        [Fact]
        public void MissingOrWrongMethodDataIsAProcessFailure()
        {
            // Method data of the wrong type, null, or a plain string all count as a process
            // failure.
            AssertStatus(ErrorFields.PROCESS_FAILURE, service.PointBalance(Call(Redemption("700100200", "4821", 10))).status);
            AssertStatus(ErrorFields.PROCESS_FAILURE, service.AccountInfo(Call(null)).status);
            AssertStatus(ErrorFields.PROCESS_FAILURE, service.Demographics(Call("700100200")).status);
            var result = service.RedeemPoints(Call(new ParticipantIdentity { accountIdentifier = "700100200", accountPassword = "4821" }));
            AssertStatus(ErrorFields.PROCESS_FAILURE, result.status);
            // The detailed message names error 500 and ProcessingError.
            Assert.Equal("TalmeRex call failed with error 500: ProcessingError", result.status.DetailedMessage[0]);
        }

        [Fact]
        public void ProviderNotListeningIsASubsystemException()
        {
            AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, service.PointBalance(Call(new ParticipantIdentity { accountIdentifier = "700100200" })).status);
        }

        [Fact]
        public void ProviderSilentPastTheTimeOutIsATimeout()
        {
            // accepts connections but never answers
            TcpListener silent = new TcpListener(IPAddress.Parse(ProviderUri.Host), ProviderUri.Port);
            // IPAddress.Parse needs ProviderUri.Host to be an IP literal. ReuseAddress lets the
            // bind succeed while sockets from earlier tests on that port still linger.
            silent.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            silent.Start();
            try
            {
                AssertStatus(ErrorFields.TIMEOUT, service.Demographics(Call(new ParticipantIdentity { accountIdentifier = "700100200", accountPassword = "4821" })).status);
            }
            finally
            {
                // Stopping in finally frees the port, so the not-listening test still finds
                // nothing there.
                silent.Stop();
            }
        }
    }
}
