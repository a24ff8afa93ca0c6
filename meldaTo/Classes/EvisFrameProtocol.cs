/*
 * Builds, checks and parses frames delimited by a start byte 17 and an end byte 18, with the
 * command at index 3, a parameter byte at index 4, payload from index 5 and a two-byte CRC before
 * the end byte. On send, a frame is filled, given its CRC, then byte-stuffed. On receive,
 * DetectFrame buffers chunks, cuts out one complete frame and removes stuffing. If byte 2 of that
 * frame is 0x01, it decrypts with the key and last IV from StaticValues and checks the 8-byte
 * CMAC. Accepted frames are raised through FrameDetected, and the buffer keeps partial data
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace meldaTo.Classes
{
    public class FrameProtocolDetectdEventArgs : EventArgs
    {

        public byte[] detectedFrame { get; set; }
        public byte[] decryptedPayload { get; set; }
        public byte[] encryptedPayload { get; set; }
        public byte commandByte { get; set; }
        public FP_Command command { get; set; }
        public byte byte1 { get; set; }
    }

    public class DecryptModel
    {
        public byte[] decryptedPayload { get; set; }
        public byte[] encryptedPayload { get; set; }
        public byte[] cmac { get; set; }
    }

    public class EvisFrameProtocol
    {
        // remote random value from reader
        public byte[] randomA;
        // my random value send to all reader
        public byte[] randomB;

        // EventHandler
        public event EventHandler<FrameProtocolDetectdEventArgs> FrameDetected;

        // Buffer List
        List<byte> tempBuffer = new List<byte>();
        // CRC Calculator
        Crc16Ccitt crcCalc = new Crc16Ccitt(InitialCrcValue.Zeros);

        /// <summary>
        /// EVIS Frame Protocol
        /// </summary>
        public EvisFrameProtocol()
        {
            // on initial start of frameprotocol
            randomB = Guid.NewGuid().ToByteArray();
        }

        public void LogEvisFrameProtocolConsole(string message)
        {
            string dateString = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff");
            Console.WriteLine(dateString + " [EvisFrameProtocol] " + message);
        }

        public byte[] GetEmptyFrame(FP_Command command, byte byte1, int payloadLength)
        {

            // Length is 5 header bytes, the payload, 2 CRC bytes and the end byte; bytes 1 and 2
            // stay zero, and a 10-byte payload gives an 18-byte frame with CRC at 15 and 16.
            byte[] frame = new byte[8 + payloadLength];
            frame[0] = 17;
            frame[frame.Length - 1] = 18;
            frame[3] = (Byte)command;
            frame[4] = byte1;

            return frame;
        }

        /// <summary>
        /// Build a Frame with frameprotocol
        /// </summary>
        /// <param name="command"></param>
        /// <param name="byte1"></param>
        /// <param name="payload"></param>
        /// <returns></returns>
        public byte[] BuildFrame(FP_Command command, byte byte1, byte[] payload)
        {
            byte[] frame = new byte[8 + payload.Length];
            frame[0] = 17;
            frame[frame.Length - 1] = 18;
            frame[3] = (Byte)command;
            frame[4] = byte1;

            // Same layout as GetEmptyFrame with the payload copied in; the CRC bytes stay zero
            // until AddCRCtoFrame.
            Array.Copy(payload, 0, frame, 5, payload.Length);
            return frame;
        }

        public byte[] GetCuttedFrame(byte[] frame)
        {
            // Drops the start byte and the trailing CRC and end byte, keeping indices 1 through
            // Length-4, which is the span the CRC covers.
            byte[] cuttedFrame = new byte[frame.Length - 4];
            Array.Copy(frame, 1, cuttedFrame, 0, frame.Length-4);
            return cuttedFrame;
        }

        public byte GetCommandByte(byte[] frame)
        {
            return frame[3];
        }

        public byte[] GetRandomA(byte[] frame)
        {
            byte[] randA = new byte[16];
            // Reads the 16 bytes at indices 5 to 20, the start of the payload.
            Array.Copy(frame, 5, randA, 0, 16);
            return randA;
        }

        public byte GetByte1(byte[] frame)
        {
            return frame[4];
        }

        public FP_Command ParseCommandByte(byte commandByte)
        {
            switch (commandByte)
            {
                case (byte)FP_Command.SyncCrypt:
                    return FP_Command.SyncCrypt;
                default:
                    return FP_Command.Unknown;
            }
        }

        public bool HasValidCRC(byte[] frame, out string messageCrc, out string calculatedCrc)
        {
            bool validCrc = false;


            byte[] cuttedFrame = GetCuttedFrame(frame);


            // The CRC is always computed with the LittleEndian ordering and compared as hex text
            // against the two bytes before the end byte; the frame must already be unstuffed.
            byte[] calcCrc = crcCalc.ComputeChecksumBytes(cuttedFrame, Crc16Ccitt.Endianess.LittleEndian);

            messageCrc = BitConverter.ToString(new byte[] { frame[frame.Length - 3], frame[frame.Length - 2] });
            calculatedCrc = BitConverter.ToString(calcCrc);

            if (messageCrc == calculatedCrc)
            {
                validCrc = true;
            }
            else
            {
                validCrc = false;
            }

            return validCrc;
        }

        /// <summary>
        /// Returns a copy with the CRC written at Length-3 and Length-2. Stuffing must come after
        /// this step, since the CRC bytes may themselves be 0x10, 0x11 or 0x12 and need escaping.
        /// </summary>
        public byte[] AddCRCtoFrame(byte[] frame, Crc16Ccitt.Endianess endianess = Crc16Ccitt.Endianess.LittleEndian)
        {
            byte[] cuttedFrame = GetCuttedFrame(frame);
            byte[] calcCrc = crcCalc.ComputeChecksumBytes(cuttedFrame, endianess);

            int crcIndex = frame.Length - 3;

            byte[] cryptedFrame = new byte[frame.Length];
            Array.Copy(frame, cryptedFrame, frame.Length);

            cryptedFrame[crcIndex] = calcCrc[0];
            cryptedFrame[crcIndex + 1] = calcCrc[1];

            return cryptedFrame;

        }

        /// <summary>
        /// Removes all frameprotocol character stuffing and return raw frameprotocol back for further usage (compare crc16 etc.)
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        public byte[] RemoveCharacterStuffingFromFrame(byte[] frame)
        {
            List<byte> byteList = new List<byte>();
            byteList.Add(frame[0]);
            // Each 0x10 escape is dropped and the following byte XORed with 0x80, so 0x10 0x91
            // becomes 0x11; the end byte is copied as an ordinary byte.
            for (int i = 1; i < frame.Length; i++)
            {
                if (frame[i] == 0x10)
                {
                    byte orVal = (byte)(frame[i + 1] ^ 0x80);
                    byteList.Add(orVal);
                    i++;
                }
                else
                {
                    byteList.Add(frame[i]);
                }
            }

            return byteList.ToArray();
        }

        public byte[] AddCharacterStuffingToFrame(byte[] frame)
        {
            List<byte> byteList = new List<byte>();
            byteList.Add(frame[0]);
            // Only bytes between the start and end markers are escaped, so 0x11 and 0x12 appear
            // unescaped only as delimiters; 0x11 becomes 0x10 0x91.
            for (int i = 1; i < (frame.Length - 1); i++)
            {
                if (frame[i] == 0x10 || frame[i] == 0x11 || frame[i] == 0x12)
                {
                    byte orVal = (byte)(frame[i] ^ 0x80);
                    byteList.Add(0x10);
                    byteList.Add(orVal);
                }
                else
                {
                    byteList.Add(frame[i]);
                }
            }
            byteList.Add(frame[frame.Length - 1]);

            return byteList.ToArray();
        }

        public byte[] ExtractCMAC(byte[] encryptedFrame)
        {
            byte[] cmac = new byte[8];
            // The 8-byte CMAC sits just before the CRC and end byte, at Length-11 through
            // Length-4.
            Array.Copy(encryptedFrame, encryptedFrame.Length - 11, cmac, 0, 8);
            return cmac;
        }

        public byte[] ExtractEncryptedPayload(byte[] encryptedFrame)
        {

            List<byte> payloadList = new List<byte>();
            // The encrypted part runs from index 3 up to the CMAC, so it also covers the command
            // and parameter bytes.
            for (int i = 3; i < (encryptedFrame.Length - 11); i++)
            {
                payloadList.Add(encryptedFrame[i]);
            }

            return payloadList.ToArray();
        }

        public DecryptModel DecryptFrame(byte[] encryptedFrame)
        {
            DecryptModel model = new DecryptModel();
            EvisCrypt cr = new EvisCrypt(StaticValues.EvisCommunicationKey);

            byte[] cmac = ExtractCMAC(encryptedFrame);
            byte[] encryptedPayload = ExtractEncryptedPayload(encryptedFrame);

            // Uses the key and IV held in StaticValues, so both must be set before an encrypted
            // frame arrives.
            byte[] decryptedPayload = cr.AESDecrypt(StaticValues.EvisCommunicationKey, StaticValues.LastIV, encryptedPayload);

            model.decryptedPayload = decryptedPayload;
            model.encryptedPayload = encryptedPayload;
            model.cmac = cmac;

            return model;
        }


        public void DetectFrame(byte[] data)
        {
            int startIndex = -1;
            int endIndex = -1;

            List<byte> detectedFrameByte = new List<byte>();


            // Chunks accumulate until a start byte is followed by an end byte; otherwise the data
            // waits for the next call.
            tempBuffer.AddRange(data.ToList());

            startIndex = tempBuffer.FindIndex(x => x == 17);
            // Because stuffing escapes 0x11 and 0x12 inside frames, the first 18 after the start
            // marks the end. When no start byte exists, the search begins at index 0 and the
            // condition below rejects it.
            endIndex = tempBuffer.FindIndex(startIndex + 1, x => x == 18);

            if (startIndex < endIndex && startIndex != -1 && endIndex != -1 && tempBuffer.Count() > 0)
            {
                for (int i = startIndex; i < (endIndex + 1); i++)
                {
                    detectedFrameByte.Add(tempBuffer[i]);
                }

                byte[] detectedFrame = detectedFrameByte.ToArray();

                byte[] stuffRemovedFrame = RemoveCharacterStuffingFromFrame(detectedFrame);

                DecryptModel decryptedFrameModel = new DecryptModel();

                // Byte 2 set to 0x01 marks an encrypted frame; other frames skip decryption and
                // are raised with null payload fields.
                if (stuffRemovedFrame[2] == 0x01)
                {
                    try
                    {
                        decryptedFrameModel = DecryptFrame(stuffRemovedFrame);
                    }
                    catch (Exception err)
                    {
                        LogEvisFrameProtocolConsole("Decrypt Error! " + err.Message);
                        LogEvisFrameProtocolConsole("Frame => " + BitConverter.ToString(tempBuffer.ToArray()));
                        // A failing frame is discarded together with any bytes before it, so later
                        // frames in the buffer can still be found.
                        tempBuffer.RemoveRange(0, endIndex + 1);
                        return;
                    }

                    // The CMAC is computed over the decrypted payload, truncated to 8 bytes, and
                    // compared as hex text with the received one.
                    byte[] cmacGen = new EvisCrypt().AESCMAC(StaticValues.EvisCommunicationKey, decryptedFrameModel.decryptedPayload, EvisCrypt.CMAC_Length.Length_8);
                    string calcCmac = BitConverter.ToString(cmacGen);
                    string recCmac = BitConverter.ToString(decryptedFrameModel.cmac);
                    if (calcCmac != recCmac)
                    {
                        LogEvisFrameProtocolConsole("CMAC Error! received " + recCmac + " calculated " + calcCmac);
                        tempBuffer.RemoveRange(0, endIndex + 1);
                        return;
                    }
                }

                FrameProtocolDetectdEventArgs frameArgs = new FrameProtocolDetectdEventArgs()
                {
                    detectedFrame = stuffRemovedFrame,
                    decryptedPayload = decryptedFrameModel.decryptedPayload,
                    encryptedPayload = decryptedFrameModel.encryptedPayload,
                    commandByte = GetCommandByte(stuffRemovedFrame),
                    command = ParseCommandByte(GetCommandByte(stuffRemovedFrame)),
                    byte1 = GetByte1(stuffRemovedFrame)
                };

                // Only one frame is handled per call; a second complete frame already in the
                // buffer is found on the next call. The event is invoked directly, so a handler
                // must be attached before the first frame is complete.
                tempBuffer.RemoveRange(0, endIndex + 1);
                FrameDetected(this, frameArgs);
            }
        }
    }



}
