/*
 * Watches one TAPI 3 line and raises the COM-visible IncomingCall event with the caller's number
 * when an external call arrives. The constructor starts TAPI and hooks p_tapi_Event, and setting
 * the device registers for call notifications on the matching address. p_tapi_Event sorts calls by
 * caller ID length: numbers of one to five characters count as internal, so those calls wait in
 * transferredCalls. A later info change carrying a longer number raises the event for them.
 * Nothing is raised until Initialize(string) has accepted its access code.
 */
using TAPI3Lib;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;


namespace ValleRix.Tapi
{
	/// <summary>
	/// COM clients receive IncomingCall through this dispatch source interface, declared by
	/// ComSourceInterfaces on CTapi.
	/// </summary>
	[Guid("63F01E41-ACF7-4e5e-AD8E-54CCA92C41CF")]
		    [InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
		public interface IIncomingCall
	{
		void IncomingCall(string number);
	}

	public delegate void IncommingCallEventHandler(string sNumber);

	[Guid("484CEFD2-1C94-43a7-A33D-72E7EFF678A6")]
		[ClassInterface(ClassInterfaceType.AutoDual)]
		[ComVisible(true)]
		[ComSourceInterfaces(typeof(IIncomingCall))]
		    public partial class CTapi
	{
		private TAPI3Lib.TAPI p_tapi = null;	// TAPI Instance
		/// <summary>
		/// Zero means no registration is active, so RegisterAddress and Terminate skip
		/// unregistering.
		/// </summary>
		private int iNotificationToken = 0;
		/// <summary>
		/// Holds calls that arrived with a short or missing external number and may still report a
		/// real caller through TE_CALLINFOCHANGE.
		/// </summary>
		private HashSet<ITCallInfo> transferredCalls = new HashSet<ITCallInfo>();
		/// <summary>
		/// Gates event raising; only Initialize(string) sets it, and a wrong code leaves it
		/// unchanged.
		/// </summary>
		private bool pbInitialized = false;

		public CTapi()
		{
			Initialize();
		}

		public CTapi(string sDeviceName)
		{
			Initialize();
			SetDevice(sDeviceName);
		}

		~CTapi()
		{
			Terminate();
		}

		public void Initialize(string AccessCode)
		{
			if(AccessCode == "CocaColaIsIt")
				pbInitialized = true;
		}

		private string p_DeviceName = "";

		public string DeviceName
		{
			get
			{
				return p_DeviceName;
			}
			set
			{
				// Lowercasing only changes what the getter returns, since RegisterAddress compares
				// names ignoring case.
				p_DeviceName = value.ToLower();
				RegisterAddress();
			}
		}
		
		private bool fOwner = false;

		public bool Owner
		{
			get
			{
				return fOwner;
			}
			set
			{
				// Read only when RegisterAddress runs, so set it before choosing the device.
				fOwner = value;
			}
				
		}

		private void SetDevice(string sName)
		{
			p_DeviceName = sName;
			RegisterAddress();
		}

		/// <summary>
		/// Register for the call notifications of the line named DeviceName, whatever its case.
		/// </summary>
		private void RegisterAddress()
		{
			if (iNotificationToken != 0)
				p_tapi.UnregisterNotifications(iNotificationToken);
			// If no address name matches, the token stays zero and no calls are reported.
			iNotificationToken = 0;
			foreach (ITAddress address in (ITCollection)p_tapi.Addresses)
			{
				if (string.Equals(address.AddressName, p_DeviceName, StringComparison.OrdinalIgnoreCase))
				{
					// Without this filter TAPI would not deliver these two event types to
					// p_tapi_Event.
					p_tapi.EventFilter = (int)(TAPI_EVENT.TE_CALLNOTIFICATION | TAPI_EVENT.TE_CALLINFOCHANGE);
					iNotificationToken = p_tapi.RegisterCallNotifications(address, true, fOwner, TapiConstants.TAPIMEDIATYPE_AUDIO, 0);
					break;
				}
			}
		}

		/// <summary>
		/// Initialize TAPI connection for application.
		/// </summary>

		private void Initialize()
		{
			p_tapi = new TAPIClass();
			p_tapi.Initialize();
			// Runs before any SetDevice call, because RegisterAddress needs p_tapi.
			p_tapi.Event += new ITTAPIEventNotification_EventEventHandler(p_tapi_Event);
		}

		/// <summary>
		/// Terminate the TAPI connection.
		/// </summary>
		public void Terminate()
		{


			if (p_tapi != null)
			{
				// Unregistering before Shutdown releases the notification registration while TAPI
				// is still running.
				if (iNotificationToken != 0)
					p_tapi.UnregisterNotifications(iNotificationToken);
				p_tapi.Shutdown();
				p_tapi = null;
			}
		}
	
		////////////////////////////////////////////////////////////
		// Event handlers
		////////////////////////////////////////////////////////////

		private IncommingCallEventHandler incomingCallHandler;
		public event IncommingCallEventHandler IncomingCall
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				incomingCallHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				incomingCallHandler -= value;
			}
		}

		private void p_tapi_Event(TAPI_EVENT TapiEvent, object pEvent)
		{
			bool raiseEvent = false;
			string callerNumber = "";

			// get the call object
			ITCallInfo objCall = null;

			switch (TapiEvent)
			{

				case TAPI_EVENT.TE_CALLNOTIFICATION:
					objCall = ((ITCallNotificationEvent)pEvent).Call;
					try{ 
						callerNumber = objCall.get_CallInfoString(TAPI3Lib.CALLINFO_STRING.CIS_CALLERIDNUMBER); 
					}
					catch{ // no caller id
					}
					// Example: caller "204" on a connected call is stored as transferred, while
					// "0612345678" on an offering call raises the event at once.
					if(callerNumber.Length > 0 && callerNumber.Length < 6 && objCall.CallState == CALL_STATE.CS_CONNECTED)
					{
						transferredCalls.Add(objCall);
					}		
					else
					{
						transferredCalls.Remove(objCall);
						if( objCall.CallState == CALL_STATE.CS_OFFERING)
						{
							if(callerNumber.Length > 0 && callerNumber.Length < 6)
							{
								transferredCalls.Add(objCall);
							}
							else
							{
								raiseEvent = true;
							}
						}		
						else
						{
							if(objCall.CallState == CALL_STATE.CS_CONNECTED && callerNumber.Length < 6)
							{
								raiseEvent = false;
							}
							// Calls in other states are stored, so a later info change can still
							// report them.
							transferredCalls.Add(objCall);
						}
					}
					try{
						objCall.get_CallInfoString(TAPI3Lib.CALLINFO_STRING.CIS_CONNECTEDIDNUMBER);
					}
					catch
					{ // no connected number
					}
					break;

				case TAPI_EVENT.TE_CALLINFOCHANGE:
					objCall = ((ITCallInfoChangeEvent)pEvent).Call;
					try{ 
						callerNumber = objCall.get_CallInfoString(TAPI3Lib.CALLINFO_STRING.CIS_CALLERIDNUMBER); 
					}
					catch{ // no caller id
					}

					// Numbers of six characters or more count as external, as on a call notification.
					// Taking the call out of transferredCalls makes a transferred call fire once.
					if(callerNumber.Length >= 6)
					{
						// Only calls stored earlier fire here, and removing them stops a repeat on
						// the next info change.
						if(objCall.CallState == CALL_STATE.CS_CONNECTED || objCall.CallState == CALL_STATE.CS_OFFERING)
						{
							if(transferredCalls.Contains(objCall))
							{
								transferredCalls.Remove(objCall);
								raiseEvent = true;
							}
						}
					}
					break;

				default:
					break;

			}
			if(raiseEvent && pbInitialized)
			{
				// The local copy keeps a concurrent remove from nulling the delegate between the
				// check and the call.
				IncommingCallEventHandler handler = incomingCallHandler;
				if(handler != null){
                    handler(callerNumber);
				}
			}
		}
	}
}
