// Stand-in for the TAPI3Lib interop of Windows' tapi3.dll and the phone lines behind it: only the
// members that ValleRix.Tapi calls, plus Line and PhoneCall, with which the example and the tests play a line.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TAPI3Lib
{
	public enum TAPI_EVENT { TE_CALLNOTIFICATION = 0x4, TE_CALLINFOCHANGE = 0x40 }
	public enum CALL_STATE { CS_CONNECTED, CS_OFFERING }
	public enum CALLINFO_STRING { CIS_CALLERIDNUMBER, CIS_CONNECTEDIDNUMBER }
	public static class TapiConstants { public const int TAPIMEDIATYPE_AUDIO = 8; }
	public delegate void ITTAPIEventNotification_EventEventHandler(TAPI_EVENT TapiEvent, object pEvent);

	public interface ITCollection : IEnumerable { }
	public interface ITAddress { string AddressName { get; } }
	public interface ITCallInfo
	{
		CALL_STATE CallState { get; }
		string get_CallInfoString(CALLINFO_STRING CallInfoString);
	}
	public interface ITCallNotificationEvent { ITCallInfo Call { get; } }
	public interface ITCallInfoChangeEvent { ITCallInfo Call { get; } }

	public interface TAPI
	{
		object Addresses { get; }
		int EventFilter { get; set; }
		event ITTAPIEventNotification_EventEventHandler Event;
		void Initialize();
		void Shutdown();
		int RegisterCallNotifications(ITAddress pAddress, bool fMonitor, bool fOwner, int lMediaTypes, int lCallbackInstance);
		void UnregisterNotifications(int lRegister);
	}

	class AddressCollection : List<ITAddress>, ITCollection { }

	public class TAPIClass : TAPI
	{
		static readonly List<TAPIClass> running = new List<TAPIClass>();
		static int lastToken;
		readonly Dictionary<int, ITAddress> registrations = new Dictionary<int, ITAddress>();

		public int EventFilter { get; set; }
		public event ITTAPIEventNotification_EventEventHandler Event;

		public object Addresses
		{
			get
			{
				return Line.inService;
			}
		}

		public void Initialize()
		{
			running.Add(this);
		}

		public void Shutdown()
		{
			running.Remove(this);
			registrations.Clear();
		}

		/// <summary>
		/// Every argument but the address is ignored in this stub, so the monitor and owner flags,
		/// media types and callback instance select nothing, unlike TAPI 3, where they decide which
		/// calls are notified.
		/// </summary>
		public int RegisterCallNotifications(ITAddress pAddress, bool fMonitor, bool fOwner, int lMediaTypes, int lCallbackInstance)
		{
			registrations[++lastToken] = pAddress;
			return lastToken;
		}

		public void UnregisterNotifications(int lRegister)
		{
			registrations.Remove(lRegister);
		}

		// A line's call event reaches the TAPI objects registered on the line that filter for it.
		internal static void Send(Line line, TAPI_EVENT tapiEvent, PhoneCall call)
		{
			foreach (TAPIClass tapi in running.ToArray())
				if (tapi.registrations.ContainsValue(line) && (tapi.EventFilter & (int)tapiEvent) != 0 && tapi.Event != null)
					tapi.Event(tapiEvent, call);
		}
	}

	// A phone line, in service from its creation.
	public class Line : ITAddress
	{
		internal static readonly AddressCollection inService = new AddressCollection();

		public Line(string name)
		{
			AddressName = name;
			inService.Add(this);
		}

		public string AddressName { get; private set; }

		// Offers a new call; an empty number means no caller id.
		public PhoneCall Offer(CALL_STATE state, string callerNumber)
		{
			PhoneCall call = new PhoneCall { line = this };
			call.Update(TAPI_EVENT.TE_CALLNOTIFICATION, state, callerNumber);
			return call;
		}
	}

	public class PhoneCall : ITCallInfo, ITCallNotificationEvent, ITCallInfoChangeEvent
	{
		internal Line line;
		string callerNumber;

		public CALL_STATE CallState { get; private set; }
		public ITCallInfo Call { get { return this; } }

		public string get_CallInfoString(CALLINFO_STRING CallInfoString)
		{
			if (CallInfoString != CALLINFO_STRING.CIS_CALLERIDNUMBER || string.IsNullOrEmpty(callerNumber))
				throw new COMException("No such call information");
			return callerNumber;
		}

		public void Change(CALL_STATE state, string callerNumber)
		{
			Update(TAPI_EVENT.TE_CALLINFOCHANGE, state, callerNumber);
		}

		internal void Update(TAPI_EVENT tapiEvent, CALL_STATE state, string callerNumber)
		{
			CallState = state;
			this.callerNumber = callerNumber;
			TAPIClass.Send(line, tapiEvent, this);
		}
	}
}
