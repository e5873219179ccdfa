/*
 * Builds and decodes the service-level frames used by the basic protocol. Each request starts with
 * a command byte (0x01 read, 0x02 write, 0x03/0x04 their encrypted forms, 0x05 unlock, 0x7E baud
 * rate), and replies start with that byte plus 0x80 followed by a status byte. Once a 16- or
 * 32-byte AES key is set, every request keeps its command byte in clear and encrypts the rest with
 * a freshly generated IV. That IV is stored in `aes_iv` and reused to decrypt the next reply, so
 * each reply must be processed before another request is built.
 */
using System;
using System.Text;

namespace DiagProtocol
{	
	/// <summary>
	/// UT_Service_32Bit class
	/// 
	/// an instance of the UT ECU Diagnostic session class that implements the I_UT_Service interface.
	/// </summary>
	public class UT_Service_32Bit : I_UT_Service
	{
		#region  AES



		/// <summary>
		/// SetAESKey
		/// 
		/// Method to set the AES key for enc/dec
		/// 
		/// </summary>
		/// <param name="new_key"></param>
		public void SetAESKey(byte[] new_key)
		{		
			// AES accepts only 128- or 256-bit keys here. Any other length turns encryption off
			// and discards the previous key.
			if ((new_key.Length == 16) || (new_key.Length == 32))
			{
				aes_key = new_key;
				aes_cbc_en = true;
			}
			else
			{
				aes_key = null;
				aes_cbc_en = false;
			}
		}

		/// <summary>
		/// `aes_iv` is overwritten by every encrypted request and read by the following decryption.
		/// </summary>
		private bool aes_cbc_en = false ;
		private byte[] aes_key = null ;
		private byte[] aes_iv = null ;


		/// <summary>
		/// IsEncrypted
		/// 
		/// Method to return the encryption status of the service
		/// 
		/// </summary>
		/// <returns></returns>
		public bool IsEncrypted()
		{
			if ((aes_cbc_en == true) && (aes_key != null))
				return true ;

			return false ;
		}
		
		private byte[] EncryptRequest(byte[] request)
		{
			// The command byte stays in clear so the receiver can tell which command arrived. For
			// example, a 7-byte read request becomes 1 clear byte followed by the encryption of
			// its 6 remaining bytes.
			if ( (IsEncrypted() == true) && (request != null) && (request.Length >= 1) )
			{
				// strip 1 first byte for return ...

				byte[] data_to_encrypt = new byte[ request.Length - 1 ];
				Array.Copy(request, 1, data_to_encrypt, 0, data_to_encrypt.Length );

				// generate iv
				aes_iv = AES_CBC.GenerateIV();
				
				// enc
				byte[] enc_data = AES_CBC.EncryptByteArrayPrependIV(data_to_encrypt, aes_key, aes_iv);

				// rebuild request ...

				byte[] strippedRequest = new byte[  1 + enc_data.Length]; 
				strippedRequest[0] = request[0] ;
				Array.Copy(enc_data, 0, strippedRequest,1, enc_data.Length);

				request = strippedRequest ;
			}

			return request ;
		}
		

		private byte[] DecryptResponse(byte[] response)
		{
			// Replies shorter than 16 bytes, one AES block, are passed through unchanged, as are
			// all replies when no key is set.
			if ( (IsEncrypted() == true) &&  (response != null) && (response.Length >= 16) )
			{
				response = AES_CBC.DecryptByteArray(response, aes_key, aes_iv);
			}

			return response ;
		}



		#endregion AES

		#region I_UT_Service

		/// <summary>
		/// The request is 7 bytes: command, 4 address bytes and 2 length bytes.
		/// </summary>
		public byte[] ConstructReadRequest(uint vaddr, uint length)
		{ 
			byte[] buffer = new byte[7]; 
			var index = 0;

			// The length field is 2 bytes, so a length of 0x10000 or more yields null, which the
			// protocol layer reports as `eServiceFailure`.
			if (length > 0xFFFF) return null ;	// length out of range

			if ( this.IsEncrypted() == true )
			{
				buffer[index++] = 0x03;
			}
			else
			{
				buffer[index++] = 0x01;
			}
			
			Array.Copy(EndianBitConverter.GetBytes(vaddr, false), 0, buffer, index, 4);								// 4 BYTE ADDRESS
			index += 4;
			
			Array.Copy(EndianBitConverter.GetBytes( (ushort)length, false ), 0, buffer, index, 2);		// 2 BYTE REQUESTED LENGTH
			index += 2;

			if ( this.IsEncrypted() == true )
			{
				buffer = EncryptRequest(buffer);
			}

			return buffer;
		}

		/// <summary>
		/// Reply forms: status 0 with exactly `2 + reqLength` bytes returns the payload; a nonzero
		/// status in a 2-byte reply returns just the status; and 0x83 with status 2 in a 6-byte
		/// reply also returns a big-endian unlock code. Replies shorter than 2 bytes, or of any
		/// other shape, leave `Service_Error` at -1 and `ResponseFrame` null.
		/// </summary>
		public I_UT_Service.ServiceResult ProcessReadResponse(byte[] respData, uint reqLength )
		{ 
			I_UT_Service.ServiceResult res = new I_UT_Service.ServiceResult() ;
			res.Service_Error = -1 ;

			if ( this.IsEncrypted() == true )
			{
				respData = DecryptResponse(respData);
			}

			if (respData.Length >= 2)
			{
				if ( (respData[0] == 0x81) && (respData[1] == 0x00) && (respData.Length == (2 + reqLength)) )
				{
					res.ResponseFrame = new byte[reqLength];
					Array.Copy(respData, 2, res.ResponseFrame, 0, reqLength);

					res.Service_Error = respData[1] ;
				}
				else if ( (respData[0] == 0x81) && (respData[1] != 0x00) && (respData.Length == 2) )
				{
					res.Service_Error = respData[1] ;
				}
				else if ( (respData[0] == 0x83) && (respData[1] == 0x00) && (respData.Length == (2 + reqLength)) )
				{
					res.ResponseFrame = new byte[reqLength];
					Array.Copy(respData, 2, res.ResponseFrame, 0, reqLength);

					res.Service_Error = respData[1] ;
				}
				else if ( (respData[0] == 0x83) && (respData[1] != 0x00) && (respData.Length == 2) )
				{
					res.Service_Error = respData[1] ;
				}
				else if ( (respData[0] == 0x83) && (respData[1] == 0x02) && (respData.Length == 2+4) )
				{
					res.Service_Error = respData[1] ;
					// Bytes 2 to 5 are combined most-significant first. For example, 12 34 56 78
					// gives 0x12345678.
					res.unlock_code = ((uint)(respData[2] << 24)) + ((uint)(respData[3] << 16)) + ((uint)(respData[4] << 8)) + (respData[5]);
				}
				else
				{
					// Unexpected format.
					res.Service_Error = -1;
				}
			}
			return res;
		}


		/// <summary>
		/// The frame is 5 + n bytes: command, 4 address bytes, then the payload exactly as given.
		/// </summary>
		public byte[] ConstructWriteRequest(uint vaddr, byte[] wrData )
		{
			byte[] buffer = new byte[5 + wrData.Length] ;
			var index = 0;

			if ( this.IsEncrypted() == true )
			{
				buffer[index++] = 0x04;
			}
			else
			{
				buffer[index++] = 0x02;
			}
			
			Array.Copy(EndianBitConverter.GetBytes(vaddr, false), 0, buffer, index, 4);		// 4	BYTE	ADDRESS
			index += 4;
			
			Array.Copy(wrData, 0, buffer, index, wrData.Length);		// n BYTES OF DATA @ REQUESTED OFFSET
			index += wrData.Length;

			if ( this.IsEncrypted() == true )
			{
				buffer = EncryptRequest(buffer);
			}
			
			return buffer ;	// Don't return checksums.
		}


		public I_UT_Service.ServiceResult ProcessWriteResponse(byte[] respData )
		{
			I_UT_Service.ServiceResult res = new I_UT_Service.ServiceResult() ;
			res.Service_Error = -1 ;

			if ( this.IsEncrypted() == true )
			{
				respData = DecryptResponse(respData);
			}

			// Any 2-byte write reply yields its status byte. Only the 6-byte encrypted form with
			// status 2 also carries an unlock code.
			if ( (respData[0] == 0x82) && (respData.Length == 2) )
			{
				res.Service_Error = respData[1] ;
			}
			else if ( (respData[0] == 0x84) && (respData.Length == 2) )
			{
				res.Service_Error = respData[1] ;
			}
			else if ( (respData[0] == 0x84) && (respData[1] == 0x02) && (respData.Length == 6) )
			{
				res.Service_Error = respData[1] ;
				res.unlock_code = ((uint)(respData[2] << 24)) + ((uint)(respData[3] << 16)) + ((uint)(respData[4] << 8)) + (respData[5]);
			}
			else
			{
				// Unexpected format.
				res.Service_Error = -1;
			}

			return res;
		}


		/// <summary>
		/// Unlock has a single command byte for both modes. `EncryptRequest` encrypts it only when
		/// a key is set.
		/// </summary>
		public byte[] ConstructUnlockRequest(uint unlock_code)
		{
			byte[] buffer = new byte[5] ;	
			var index = 0;
			

			buffer[index++] = 0x05;

			buffer[index++] = (byte)((unlock_code >> 24) & 0xff) ;	
			buffer[index++] = (byte)((unlock_code >> 16) & 0xff) ;	
			buffer[index++] = (byte)((unlock_code >>  8) & 0xff) ;	
			buffer[index++] = (byte)((unlock_code)       & 0xff) ;	

			buffer = EncryptRequest(buffer);

			return buffer ;
		}
		
		public I_UT_Service.ServiceResult ProcessUnlockResponse(byte[] respData )
		{ 
			I_UT_Service.ServiceResult res = new I_UT_Service.ServiceResult() ;
			res.Service_Error = -1 ;

			// Decrypt if encrypted
			respData = DecryptResponse(respData);
			
			if ( (respData[0] == 0x85) && (respData.Length == 2 ) )
			{
				res.Service_Error = respData[1] ;
			}
			else
			{
				// Unexpected format.
				res.Service_Error = -1;
			}
			
			return res;
		}

		public byte[] ConstructSetBaudrateRequest(int newBaudRate)
		{
			// The frame is 8 bytes: 0x7E and three zero bytes, then the rate most-significant
			// first. For example, 115200 (0x0001C200) is sent as 00 01 C2 00.
			byte[] buffer = new byte[8] ;
			int index = 0 ;

			// header
			buffer[index++] =  0x7E;
			buffer[index++] =  0x00;
			buffer[index++] =  0x00;
			buffer[index++] =  0x00;

			// baudrate
			buffer[index++] = (byte) ((newBaudRate >> 24) & 0xFF);
			buffer[index++] = (byte) ((newBaudRate >> 16) & 0xFF);
			buffer[index++] = (byte) ((newBaudRate >> 8) & 0xFF);
			buffer[index++] = (byte) ((newBaudRate) & 0xFF);

			buffer = EncryptRequest(buffer);

			return buffer ;
		}

		public I_UT_Service.ServiceResult ProcessSetBaudrateResponse(byte[] respData)
		{ 
			I_UT_Service.ServiceResult res = new I_UT_Service.ServiceResult() ;
			res.Service_Error = -1 ;

			// Decrypt if encrypted
			respData = DecryptResponse(respData);

			// Only the exact reply FE 00 counts as success. Every other reply, including a nonzero
			// status, yields -1.
			if ( (respData.Length == 2) && ( respData[0] == 0xFE ) && ( respData[1] == 0x00 ) )
			{
				res.Service_Error = respData[1] ;
			}
			else
			{
				// Unexpected format.
				res.Service_Error = -1;
			}

			return res;
		}
		#endregion

	}
}
