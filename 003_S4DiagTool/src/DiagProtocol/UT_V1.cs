/*
 * Speaks the older 16-bit-offset serial frame directly over `phy`, with no separate data-link or
 * service layer. Each frame is two address bytes, a command, a length byte, payload bytes and a
 * 16-bit sum of all preceding bytes, sent most-significant byte first. Each read or write flushes
 * the port, sends one frame, waits for a fixed-size reply, checks its checksum, then checks the
 * echoed command and fields. Each failure comes back as a DLL error in the `OpResult`.
 */
using System;

namespace DiagProtocol
{	
	/// <summary>
	/// UT_V1 class
	/// 
	/// an instance of the UT ECU Diagnostic session class that implements the I_UT_Protocol interface.
	/// </summary>
	public class UT_V1 : I_UT_Protocol
	{
		#region variables

		public I_UT_PHY phy ;
		#endregion

		#region I_UT_Protocol
		public bool Open(object openDetail )
		{
			return ( phy == null ) ? false : phy.Open(openDetail) ;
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
			return ( phy != null ) ? phy.ConnectionSpeed() : string.Empty ;
		}

		public string ComPortName()
		{
			return ( phy != null ) ? phy.ComPortName() : string.Empty ;
		}

		/// <summary>
		/// A closed port is reported as a physical-layer error before any frame is built.
		/// `bus_addr` must box a `uint`, or the cast throws.
		/// </summary>
		public I_UT_Protocol.OpResult ReadData(object bus_addr, uint vaddr, uint length, byte[] rxData, int offset = 0 )
		{
			if (PortClosed() == true)
			{
				return new I_UT_Protocol.OpResult() { Phy_Error = I_UT_Protocol.OpResult.Phy_ErrorType.eClosed } ;
			}

			// Only supporting old UnitestV1 for now. Ignoring bus_addr.
			return ReadData_UnitestV1((uint)bus_addr, vaddr, length, rxData, offset);
		}

		public I_UT_Protocol.OpResult WriteData(object bus_addr, uint vaddr, uint length, byte[] wrData, int offset = 0)
		{
			if (PortClosed() == true)
			{
				return new I_UT_Protocol.OpResult() { Phy_Error = I_UT_Protocol.OpResult.Phy_ErrorType.eClosed } ;
			}

			// Only supporting old UnitestV1 for now. Ignoring bus_addr.
			return WriteData_UnitestV1((uint)bus_addr, vaddr, length, wrData, offset);
		}

		public I_UT_Protocol.OpResult ReadData_UnitestV1(UInt32 bus_addr, uint vaddr, uint length, byte[] rxData, int offset )
		{
			byte[] buffer = new byte [1000] ;
			byte[] cs_buffer = new byte [1000] ;
			ushort checksum;
			int index;
			
			index = 0;
			
			// The two address bytes are fixed at 01 00 here, so the `bus_addr` passed in does not
			// reach the frame.
			buffer[index++] = 0x01;						//ADDR
			buffer[index++] = 0x00;						//ADDR
			buffer[index++] = 0x01;						//CMD
			buffer[index++] = 0x03;						//LEN
			buffer[index++] = (byte)((vaddr >> 8) & 0xFF);		//OFFSET MSB
			buffer[index++] = (byte)((vaddr >> 0) & 0xFF);		//OFFSET
			// The length is one byte, so only the low 8 bits of `length` are sent.
			buffer[index++] = (byte)(length);			//LENGTH
			
			checksum = 0;
			// The checksum is a 16-bit wrapping sum. For example, 01 00 01 03 12 34 08 sums to
			// 0x53, so 00 53 is appended.
			for (int i = 0; i < index; i++)
			{
				checksum += buffer[i];
			}
			
			buffer[index++] = (byte)((checksum >> 8) & 0xFF);	//CHECKSUM MSB
			buffer[index++] = (byte)((checksum >> 0) & 0xFF);	//CHECKSUM
			
			// RS485 string TX to Drive Hader
			if (phy != null)
			{
				phy.Flush();    // Flush buffers  
				phy.Send(buffer, index);  // Send data packet to comport
				
				// The reply holds 4 header bytes, 2 echoed offset bytes, the data and 2 checksum
				// bytes. For example, a length of 8 expects 16 bytes.
				UInt32 recvLen = 4 + length + 2 + 2;
				
				if (phy.Recv(cs_buffer, (int)recvLen) == true)	//Wait for RESPONSE 
				{
					checksum = 0;
					for (int i = 0; i < (recvLen - 2); i++)
					{
						checksum += cs_buffer[i];
					}
					
					if ((cs_buffer[recvLen - 2] * 256 + cs_buffer[recvLen - 2 + 1]) != checksum)
					{
						return new I_UT_Protocol.OpResult() { DLL_Error = I_UT_Protocol.OpResult.DLL_ErrorType.eChecksumFailure } ;
					}
				}
				else
				{
					return new I_UT_Protocol.OpResult() { DLL_Error = I_UT_Protocol.OpResult.DLL_ErrorType.eTimeout } ;
				}
				
				// The reply must echo command 0x81, a length byte of 2 + `length` and the
				// requested offset. The data starts at index 6.
				if (   (cs_buffer[2] == 0x81) 
				    && (cs_buffer[3] == 2 + length) 
				    && (cs_buffer[4] == (byte)((vaddr >> 8) & 0xFF)) 
				    && (cs_buffer[5] == (byte)((vaddr >> 0) & 0xFF)) 
				   )
				{
					for (int i = 0; i < length; i++)
					{
						rxData[i + offset] = cs_buffer[i + 6];
					}
					
					return new I_UT_Protocol.OpResult() { DLL_Error = I_UT_Protocol.OpResult.DLL_ErrorType.eOK, Service_Error = 0 } ;
				}
				else
				{
					// Unexpected	response
					return new I_UT_Protocol.OpResult() { DLL_Error = I_UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse } ;
				}
			}
			
			return new I_UT_Protocol.OpResult() { Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eLayerMissing } ;
		}

		public I_UT_Protocol.OpResult WriteData_UnitestV1(UInt32 bus_addr, uint vaddr, uint length, byte[] wrData, int offset )
		{
			byte[] buffer = new byte [1000] ;
			byte[] cs_buffer = new byte [1000] ;
			ushort checksum;
			int index;
			
			index = 0;
			
			// Create a packet

			buffer[index++] = 0x01;						// ADDR0
			buffer[index++] = 0x00;						// ADDR1
			buffer[index++] = 0x02;						// CMD
			// The length byte counts the two offset bytes plus the payload.
			buffer[index++] = (byte)(2 + length);		// LEN
			buffer[index++] = (byte)((vaddr >> 8) & 0xFF);		// OFFSET MSB
			buffer[index++] = (byte)((vaddr >> 0) & 0xFF);		// OFFSET LSB
			
			for (int i = 0; i < length; i++)	//	DATA
			{								
				buffer[index++] = wrData[i + offset];
			}
			
			checksum = 0;
			for (int i = 0; i < index; i++)
			{
				checksum += buffer[i];
			}
			
			buffer[index++] = (byte)((checksum >> 8) & 0xFF);	//CHECKSUM MSB
			buffer[index++] = (byte)((checksum >> 0) & 0xFF);	//CHECKSUM
			
			// RS485 string TX to Drive Hader
			if (phy != null)
			{
				phy.Flush();    // Flush buffers  
				phy.Send(buffer, index);  // Send data packet to comport

				// A write reply is always 6 bytes, and its checksum covers the first 4.
				if (phy.Recv(cs_buffer, 6))		// Wait for RESPONSE
				{
					checksum = 0;
					for (int i = 0; i < 4; i++)
					{
						checksum += cs_buffer[i];
					}

					if ((cs_buffer[4] * 256 + cs_buffer[5]) != checksum)
					{
						return new I_UT_Protocol.OpResult() { DLL_Error = I_UT_Protocol.OpResult.DLL_ErrorType.eChecksumFailure } ;
					}
				}
				else
				{
					return new I_UT_Protocol.OpResult() { DLL_Error = I_UT_Protocol.OpResult.DLL_ErrorType.eTimeout } ;
				}

				// Success depends only on the echoed command 0x82. Byte 3 is not examined.
				if (cs_buffer[2] == 0x82)
				{
					return new I_UT_Protocol.OpResult() { DLL_Error = I_UT_Protocol.OpResult.DLL_ErrorType.eOK, Service_Error = 0 } ;
				}
				else
				{
					// Unexpected	response
					return new I_UT_Protocol.OpResult() { DLL_Error = I_UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse } ;
				}
			}
			
			return new I_UT_Protocol.OpResult() { Protocol_Error = I_UT_Protocol.OpResult.Protocol_ErrorType.eLayerMissing } ;
		}

		public int ReadAttempt { get; set; }
		public int ReadTimeout { get; set; }
		public int ReadFailed { get; set; }
		public int WriteAttempt { get; set; }
		public int WriteTimeout { get; set; }
		public int WriteFailed { get; set; }
		/// <summary>
		/// This class keeps no timing, so the duration is always 0.
		/// </summary>
		public long GetLastReadDuration()
		{
			return 0 ;
		}
		#endregion
	}
}
