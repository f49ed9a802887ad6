/*
 * Drives CTapi against stub lines and checks the caller numbers it raises. Each test creates a
 * named Line, attaches one or more clients whose IncomingCall handler appends to a list, and plays
 * calls through Offer and Change. It then asserts on that list.
 */
using System.Collections.Generic;
using TAPI3Lib;
using Xunit;

namespace ValleRix.Tapi.Tests
{
	/// <summary>
	/// Lines and initialized TAPI objects stay in the stub's static lists across tests, so each
	/// test uses its own line name to keep other tests' calls out.
	/// </summary>
	public class CTapiTests
	{
		const string AccessCode = "CocaColaIsIt";

		/// <summary>
		/// Only the returned client of NoEventAfterTerminate is kept; the others stay subscribed
		/// until the process ends.
		/// </summary>
		static CTapi Client(string accessCode, string deviceName, List<string> numbers)
		{
			CTapi tapi = new CTapi(deviceName);
			tapi.Initialize(accessCode);
			tapi.IncomingCall += numbers.Add;
			return tapi;
		}

		[Fact]
		public void OfferingExternalCallRaisesCallerNumber()
		{
			Line line = new Line("External");
			List<string> numbers = new List<string>();
			Client(AccessCode, "External", numbers);
			line.Offer(CALL_STATE.CS_OFFERING, "0612345678");
			// The stub's get_CallInfoString throws for an empty number, so this expects CTapi to
			// turn that failure into an empty string.
			line.Offer(CALL_STATE.CS_OFFERING, "");
			Assert.Equal(new[] { "0612345678", "" }, numbers);
		}

		[Fact]
		public void InternalCallRaisesOnceWhenItsCallerBecomesExternal()
		{
			Line line = new Line("Internal");
			List<string> numbers = new List<string>();
			Client(AccessCode, "Internal", numbers);
			// A call that starts connected with an internal number raises nothing. Two identical
			// changes to an external number must raise it only once.
			PhoneCall call = line.Offer(CALL_STATE.CS_CONNECTED, "204");
			Assert.Empty(numbers);
			line.Offer(CALL_STATE.CS_OFFERING, "0612345678");
			call.Change(CALL_STATE.CS_CONNECTED, "0698765432");
			call.Change(CALL_STATE.CS_CONNECTED, "0698765432");
			Assert.Equal(new[] { "0612345678", "0698765432" }, numbers);
		}

		[Fact]
		public void LineIsFoundByNameInAnyCaseAndOtherLinesAreNotHeard()
		{
			Line desk = new Line("Desk Phone");
			Line hall = new Line("Hall Phone");
			List<string> numbers = new List<string>();
			Client(AccessCode, "Desk Phone", numbers);
			CTapi byName = new CTapi();
			byName.Initialize(AccessCode);
			byName.IncomingCall += numbers.Add;
			// Setting DeviceName after Initialize also works, and the name matches in any case.
			// Each desk call is therefore heard by both clients.
			byName.DeviceName = "DESK PHONE";
			hall.Offer(CALL_STATE.CS_OFFERING, "0201234567");
			desk.Offer(CALL_STATE.CS_OFFERING, "0612345678");
			Assert.Equal(new[] { "0612345678", "0612345678" }, numbers);
			// After the switch, byName hears only the hall line, while the first client still
			// hears the desk.
			byName.DeviceName = "hall phone";
			hall.Offer(CALL_STATE.CS_OFFERING, "0201234567");
			desk.Offer(CALL_STATE.CS_OFFERING, "0698765432");
			Assert.Equal(new[] { "0612345678", "0612345678", "0201234567", "0698765432" }, numbers);
		}

		[Fact]
		public void OnlyClientWithTheAccessCodeHearsCalls()
		{
			Line line = new Line("Locked");
			List<string> numbers = new List<string>();
			// A client that was never initialized, and one given a wrong access code, both stay
			// silent.
			new CTapi("Locked").IncomingCall += numbers.Add;
			Client("CocaCola", "Locked", numbers);
			line.Offer(CALL_STATE.CS_OFFERING, "0612345678");
			Assert.Empty(numbers);
			Client(AccessCode, "Locked", numbers);
			line.Offer(CALL_STATE.CS_OFFERING, "0612345678");
			Assert.Equal(new[] { "0612345678" }, numbers);
		}

		[Fact]
		public void NoEventAfterTerminate()
		{
			Line line = new Line("Closed");
			List<string> numbers = new List<string>();
			CTapi tapi = Client(AccessCode, "Closed", numbers);
			tapi.Terminate();
			// A second Terminate must not throw.
			tapi.Terminate();
			line.Offer(CALL_STATE.CS_OFFERING, "0612345678");
			Assert.Empty(numbers);
		}
	}
}
