/*
 * Connects three pluggable layers into a diagnostic protocol: `phy` is the port, `dll` frames and
 * exchanges one request/response over that port, and `service` builds request payloads and decodes
 * response payloads. Each operation follows the same path: the service builds a request, the
 * data-link layer sends it and waits for the reply while `commsLock` is held, the service decodes
 * the reply, and each layer's error is copied into an `OpResult`. If any of the three layers is
 * unassigned, the operation reports `eLayerMissing` without touching the port. The synchronous
 * read and write answer a locked-function reply (service error 2) by calling `Unlock`. The async
 * variants do not, and only read and write update the attempt and failure counters.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DiagProtocol
{	
	/// <summary>
	/// UT_Protocol_Basic class
	/// 
	/// an instance of the UT ECU Diagnostic session class that implements the I_UT_Protocol interface.
	/// </summary>
	public class UT_Protocol_Basic : I_UT_Protocol
	{
		#region fields

	    //
	    //
	    // private
	    //
	    //
		private object openDetail;

	    //
	    //
	    // public
	    //
	    //
		public I_UT_PHY phy = null ;
		/// <summary>
		/// Together with `phy`, these must be assigned from outside before any read, write,
		/// baud-rate or unlock call. They start null so that a missing layer is reported rather
		/// than thrown.
		/// </summary>
		public I_UT_DLL dll = null ;
		public I_UT_Service service = null ;
		#endregion

		#region I_UT_Protocol_Basic
		/// <summary>
		/// The detail is kept so that `Reopen` can reopen the same port without the caller
		/// supplying it again. Without a physical layer, this returns false and opens nothing.
		/// </summary>
		public bool Open(object _openDetail)
		{
			openDetail = _openDetail ;
			return ( phy == null ) ? false : phy.Open(openDetail) ;
		}
		/// <summary>
		/// Closes first so that the physical layer is reopened from a clean state, then replays the
		/// detail stored by the last `Open`. If `Open` was never called, null is passed down.
		/// </summary>
		public bool Reopen()
		{
			if (phy != null)
				phy.Close();

			return Open(openDetail) ;
		}
		public bool IsOpen()
		{
			return ( phy != null ) ? phy.IsOpen() : false ;
		}
		public void Close()
		{
			if (phy != null)
				phy.Close();
		}
		
		public bool PortClosed()
		{
			return ( phy != null ) ? phy.PortClosed() : false ;
		}
		
		public string ConnectionSpeed()
		{
			return ( phy != null ) ? phy.ConnectionSpeed() : "" ;
		}

		public string ComPortName()
		{
			return ( phy != null ) ? phy.ComPortName() : "" ;
		}

		/// <summary>
		/// Copies `length` bytes into `rxData` starting at `offset` only when every layer succeeds
		/// and the decoded payload is exactly `length` bytes long. When the service reports error
		/// 2, `Unlock` is attempted with the code from the reply. The returned result still
		/// describes the failed read, so the caller must retry the read after unlocking.
		/// </summary>
		public I_UT_Protocol.OpResult ReadData(object bus_addr, uint vaddr, uint length, byte[] rxData, int offset = 0 )
		{
			I_UT_Protocol.OpResult res = new I_UT_Protocol.OpResult();

			// Counted before any checks, so reads rejected for a missing layer or a bad request
			// still count as attempts.
			ReadAttempt++;

			if ((phy != null) && (dll != null) && (service != null))
			{
				byte[] readReq = service.ConstructReadRequest(vaddr, length);
				if (readReq != null)
				{
					// Only one request/response exchange may be in flight at a time. Sync and
					// async callers share this semaphore, so a reply cannot be consumed by another
					// caller's transaction.
					commsLock.Wait();
					I_UT_DLL.DLLResult dllResult = dll.SendAndReceive(phy, bus_addr, readReq);
					commsLock.Release();

					res.DLL_Error = dllResult.DLL_Error;

					if (dllResult == true)
					{
						I_UT_Service.ServiceResult serviceResult = service.ProcessReadResponse(dllResult.ResponseFrame, length );
						res.Service_Error = serviceResult.Service_Error;
						
						if (serviceResult == true)
						{						
							// A well-formed reply of the wrong size is treated as a service
							// failure, and `rxData` is left untouched.
							if (serviceResult.ResponseFrame.Length == length)
							{
								Array.Copy(serviceResult.ResponseFrame, 0, rxData, offset, length);

								res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eOK;
							}
							else
							{
								res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
							}
						}
						else if(serviceResult.Service_Error == 2)
						{
							// function locked, unlock here
							Unlock(bus_addr, serviceResult.unlock_code);
						}
					}
				}
				else
				{
					res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
				}
			}
			else
			{
				res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eLayerMissing;
			}

			// Whichever layer failed, the whole call counts once toward `ReadFailed`.
			if (res == false)
			{
				ReadFailed++;
			}

			return res;
		}


		/// <summary>
		/// Only `length` bytes of `wrData`, starting at `offset`, are sent. A locked-function reply
		/// triggers `Unlock`, but the write is not repeated.
		/// </summary>
		public I_UT_Protocol.OpResult WriteData(object bus_addr, uint vaddr, uint length, byte[] wrData, int offset = 0)
		{
			I_UT_Protocol.OpResult res = new I_UT_Protocol.OpResult();

			WriteAttempt++;

			if ((phy != null) && (dll != null) && (service != null))
			{
				// For example, with `offset` 4 and `length` 2, `wrData[4]` and `wrData[5]` become
				// the whole payload. The service then receives an array whose length is the
				// payload size.
				byte[] trimmedWrData = new byte[length];
				Array.Copy(wrData, offset, trimmedWrData, 0, length);

				byte[] writeReq = service.ConstructWriteRequest(vaddr, trimmedWrData);
				if (writeReq != null)
				{
					commsLock.Wait();
					I_UT_DLL.DLLResult dllResult = dll.SendAndReceive(phy, bus_addr, writeReq);
					commsLock.Release();

					res.DLL_Error = dllResult.DLL_Error;

					if (dllResult == true)
					{
						I_UT_Service.ServiceResult serviceResult = service.ProcessWriteResponse(dllResult.ResponseFrame);
						res.Service_Error = serviceResult.Service_Error;
						// Error 2 is the code the service returns together with an unlock code. No
						// other service error leads to an unlock.
						if ((serviceResult != true) && (serviceResult.Service_Error == 2))
						{
							// function locked, unlock here
							Unlock(bus_addr, serviceResult.unlock_code);
						}
					}
				}
				else
				{
					res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
				}
			}
			else
			{
				res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eLayerMissing;
			}

			if (res == false)
			{
				WriteFailed++;
			}

			return res;
		}


		/// <summary>
		/// Same flow as `ReadData`, but the lock wait and the exchange are awaited so the calling
		/// thread is not blocked. `DebugString` is called on entry and on failure.
		/// </summary>
		public async Task<I_UT_Protocol.OpResult> ReadDataAsync(object bus_addr, uint vaddr, uint length, byte[] rxData, int offset = 0 )
		{
			I_UT_Protocol.OpResult res = new I_UT_Protocol.OpResult();

			ReadAttempt++;

			DebugString(string.Format("PROT: Read {0} bytes", length) );

			if ((phy != null) && (dll != null) && (service != null))
			{
				byte[] readReq = service.ConstructReadRequest(vaddr, length);
				if (readReq != null)
				{
					// Awaiting the semaphore still orders this exchange against synchronous
					// callers holding the same lock.
					await commsLock.WaitAsync();
					I_UT_DLL.DLLResult dllResult = await dll.SendAndReceiveAsync(phy, bus_addr, readReq);
					commsLock.Release();

					res.DLL_Error = dllResult.DLL_Error;

					if (dllResult == true)
					{
						I_UT_Service.ServiceResult serviceResult = service.ProcessReadResponse(dllResult.ResponseFrame, length );
						res.Service_Error = serviceResult.Service_Error;

						if (serviceResult == true)
						{						
							if (serviceResult.ResponseFrame.Length == length)
							{
								Array.Copy(serviceResult.ResponseFrame, 0, rxData, offset, length);

								res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eOK;
							}
							else
							{
								res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
							}
						}
						// Not handling a locked function here because unlocking requires user input, 
						// and therefore it is unsafe to wrap in an async method.
						// The expectation is that ReadData will be used first, so that the user unlocks
						// in ReadData before ReadDataAsync is called. After successful unlock, the ECU
						// will no longer report the function as locked.
					}
				}
				else
				{
					res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
				}
			}
			else
			{
				res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eLayerMissing;
			}

			if (res == false)
			{
				ReadFailed++;
				DebugString(string.Format("PROT: Read Fail {0}", res) );

			}

			return res;
		}

		/// <summary>
		/// Mirrors `WriteData` but never unlocks. A locked reply just comes back as service error 2
		/// in the result.
		/// </summary>
		public async Task<I_UT_Protocol.OpResult> WriteDataAsync(object bus_addr, uint vaddr, uint length, byte[] wrData, int offset = 0)
		{
			I_UT_Protocol.OpResult res = new I_UT_Protocol.OpResult();

			WriteAttempt++;

			if ((phy != null) && (dll != null) && (service != null))
			{
				byte[] trimmedWrData = new byte[length];
				Array.Copy(wrData, offset, trimmedWrData, 0, length);

				byte[] writeReq = service.ConstructWriteRequest(vaddr, trimmedWrData);
				if (writeReq != null)
				{
					await commsLock.WaitAsync();
					I_UT_DLL.DLLResult dllResult = await dll.SendAndReceiveAsync(phy, bus_addr, writeReq);
					commsLock.Release();

					res.DLL_Error = dllResult.DLL_Error;

					if (dllResult == true)
					{
						I_UT_Service.ServiceResult decodedResponse = service.ProcessWriteResponse(dllResult.ResponseFrame);
						res.Service_Error = decodedResponse.Service_Error;
					}
				}
				else
				{
					res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
				}
			}
			else
			{
				res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eLayerMissing;
			}

			if (res == false)
			{
				WriteFailed++;
			}

			return res;
		}

		/// <summary>
		/// Sends a baud-rate change through the same layers. It does not increment `WriteAttempt`,
		/// but a failure is counted in `WriteFailed`.
		/// </summary>
		public I_UT_Protocol.OpResult SetBaudrate(object bus_addr, int baudRate)
		{
			I_UT_Protocol.OpResult res = new I_UT_Protocol.OpResult();

			if ((phy != null) && (dll != null) && (service != null))
			{
				byte[] writeReq = service.ConstructSetBaudrateRequest(baudRate);
				if (writeReq != null)
				{
					commsLock.Wait();
					I_UT_DLL.DLLResult dllResult = dll.SendAndReceive(phy, bus_addr, writeReq);
					commsLock.Release();

					res.DLL_Error = dllResult.DLL_Error;

					if (dllResult == true)
					{
						I_UT_Service.ServiceResult decodedResponse = service.ProcessSetBaudrateResponse(dllResult.ResponseFrame);
						res.Service_Error = decodedResponse.Service_Error;
					}
				}
				else
				{
					res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
				}
			}
			else
			{
				res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eLayerMissing;
			}

			if (res == false)
			{
				WriteFailed++;
			}

			return res;
		}

		/// <summary>
		/// Only meaningful when the service encrypts; otherwise `eServiceFailure` is returned.
		/// Without an `unlock_code`, a zero-length read at address 0 probes the lock state. A
		/// successful probe means no unlock is needed. A reply with error 2 supplies the code, and
		/// any other reply ends with `eServiceFailure` and no unlock request.
		/// </summary>
		public I_UT_Protocol.OpResult Unlock(object bus_addr, uint? unlock_code)
		{
			I_UT_Protocol.OpResult res = new I_UT_Protocol.OpResult();
			bool unlockRequired = true ;

			if ((phy != null) && (dll != null) && (service != null))
			{
				if (service.IsEncrypted())
				{
					if (!unlock_code.HasValue)
					{
						byte[] readReq = service.ConstructReadRequest(0, 0);
						if (readReq != null)
						{
							commsLock.Wait();
							I_UT_DLL.DLLResult dllResult = dll.SendAndReceive(phy, bus_addr, readReq);
							commsLock.Release();

							res.DLL_Error = dllResult.DLL_Error;

							if (dllResult == true)
							{
								I_UT_Service.ServiceResult serviceResult = service.ProcessReadResponse(dllResult.ResponseFrame, 0 );
								res.Service_Error = serviceResult.Service_Error;
								if (serviceResult == true)
								{
									res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eOK;
									// Prevents the unlock request below from being sent when the
									// probe shows the function is already accessible.
									unlockRequired = false ;
								}
								else if(serviceResult.Service_Error == 2)
								{
									// function locked, unlock here
									unlock_code = serviceResult.unlock_code;
								}
								else
								{
									res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
								}
							}
						}
						else
						{
							res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
						}
					}

					// Reached with a code either from the caller or from the probe's locked reply.
					// If the probe failed in any other way, `unlock_code` is still null and
					// nothing is sent.
					if (unlock_code.HasValue && unlockRequired)
					{
						byte[] unlockReq = service.ConstructUnlockRequest(unlock_code.Value);
						if (unlockReq != null)
						{
							commsLock.Wait();
							I_UT_DLL.DLLResult dllResult = dll.SendAndReceive(phy, bus_addr, unlockReq);
							commsLock.Release();

							res.DLL_Error = dllResult.DLL_Error;

							if (dllResult == true)
							{
								I_UT_Service.ServiceResult decodedResponse = service.ProcessUnlockResponse(dllResult.ResponseFrame);
								res.Service_Error = decodedResponse.Service_Error;
							}
						}
						else
						{
							res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
						}
					}
				}
				else
				{
					res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eServiceFailure;
				}
			}
			else
			{
				res.Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eLayerMissing;
			}

			return res;
		}

		/// <summary>
		/// Public counters kept by this class: only `ReadAttempt`, `ReadFailed`, `WriteAttempt` and
		/// `WriteFailed` are updated here.
		/// </summary>
		public int ReadAttempt { get; set; }
		public int ReadTimeout { get; set; }
		public int ReadFailed { get; set; }
		public int WriteAttempt { get; set; }
		public int WriteTimeout { get; set; }
		public int WriteFailed { get; set; }
		/// <summary>
		/// The duration comes from the data-link layer's most recent transaction of any kind. It is
		/// 0 when no data-link layer is set.
		/// </summary>
		public long GetLastReadDuration()
		{
			return (dll != null) ? dll.LastTransactionPeriod : 0;
		}
		public bool AsyncSupported()
		{
			return phy.AsyncSupported;
		}

		/// <summary>
		/// A count of 0 means some caller currently holds `commsLock`, that is, an exchange is in
		/// progress.
		/// </summary>
		public bool AsyncActionPending()
		{
			return (commsLock.CurrentCount == 0);
		}
		#endregion

		#region debug

		private void DebugString(string message)
		{
				DateTime lastTime = DateTime.Now;
				string timeString = lastTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
		}


		#endregion

		#region async helper
		/// <summary>
		/// Starts with, and allows at most, one free slot, so it acts as a mutual-exclusion lock
		/// that also supports `WaitAsync`.
		/// </summary>
		private SemaphoreSlim commsLock = new SemaphoreSlim(1, 1);

		#endregion


	}
}
