/*
 * Pins down the frame rules of the vending connection: checksum and its byte order, escaping of
 * control bytes, assembling frames from stream chunks, and AES decryption with a CMAC check.
 * Frames are built, checksummed and escaped with the same EvisFrameProtocol methods that later
 * detect them, so most tests are round trips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using meldaTo.Classes;
using Xunit;

namespace meldaTo.Tests
{
    // The rules of the EVIS frame protocol that the vending connection rests on.
    public class EvisProtocolTests
    {
        static byte[] Hex(string hex) => Convert.FromHexString(hex);

        [Fact]
        public void CrcIsCcittXmodemHighByteFirstAndAFrameWithAChangedByteIsRefused()
        {
            var crc = new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksumBytes(Encoding.ASCII.GetBytes("123456789"));
            // The standard check string gives 0x31C3, stored high byte first.
            Assert.Equal(new byte[] { 0x31, 0xC3 }, crc);

            var fp = new EvisFrameProtocol();
            var frame = fp.AddCRCtoFrame(fp.BuildFrame(FP_Command.SyncCrypt, 0x01, new byte[] { 1, 2, 3 }));
            Assert.True(fp.HasValidCRC(frame, out _, out _));
            frame[5] ^= 0xFF;
            // One flipped byte makes the stored and recomputed checksums disagree, and both are
            // handed back.
            Assert.False(fp.HasValidCRC(frame, out var fromFrame, out var calculated));
            Assert.NotEqual(fromFrame, calculated);
        }

        [Fact]
        public void StuffingEscapesTheControlBytesInsideTheFrameOnlyAndIsReversible()
        {
            var fp = new EvisFrameProtocol();
            var frame = new byte[] { 0x11, 0x00, 0x10, 0x11, 0x12, 0x13, 0x12 };
            var stuffed = fp.AddCharacterStuffingToFrame(frame);
            // The first 0x11 and last 0x12 stay as they are. Each inner 0x10, 0x11 or 0x12 becomes
            // 0x10 followed by the byte with its top bit set (0x11 becomes 0x10 0x91), and 0x13 is
            // left alone.
            Assert.Equal(new byte[] { 0x11, 0x00, 0x10, 0x90, 0x10, 0x91, 0x10, 0x92, 0x13, 0x12 }, stuffed);
            Assert.Equal(frame, fp.RemoveCharacterStuffingFromFrame(stuffed));
        }

        [Fact]
        public void AFrameSplitOverChunksIsDetectedOnceWhenItsEndArrives()
        {
            var fp = new EvisFrameProtocol();
            var detected = new List<FrameProtocolDetectdEventArgs>();
            fp.FrameDetected += (s, e) => detected.Add(e);
            var frame = fp.AddCharacterStuffingToFrame(fp.AddCRCtoFrame(fp.BuildFrame(FP_Command.SyncCrypt, 0x00, new byte[] { 0x11, 0x42 })));

            fp.DetectFrame(frame.Take(3).ToArray());
            fp.DetectFrame(frame.Skip(3).Take(4).ToArray());
            // After seven bytes no end byte has arrived, so nothing is reported. The partial frame
            // is carried over between calls.
            Assert.Empty(detected);
            fp.DetectFrame(frame.Skip(7).ToArray());

            var e = Assert.Single(detected);
            Assert.Equal(FP_Command.SyncCrypt, e.command);
            Assert.Equal(0x00, e.byte1);
            // Index 5 holding 0x11 again shows the reported frame is already unescaped.
            Assert.Equal(0x11, e.detectedFrame[5]);
            Assert.True(fp.HasValidCRC(e.detectedFrame, out _, out _));
        }

        [Fact]
        public void AStrayEndByteBeforeTheFrameAndTheNextFramesStartInTheSameChunkAreHandledAndTheCommandIsReadUnstuffed()
        {
            var fp = new EvisFrameProtocol();
            var detected = new List<FrameProtocolDetectdEventArgs>();
            fp.FrameDetected += (s, e) => detected.Add(e);
            var body = fp.BuildFrame(FP_Command.SyncCrypt, 0x02, new byte[] { 0x42 });
            // Setting this byte to the end value forces it to be escaped, so the command and byte
            // come out right only if they are read after unescaping.
            body[1] = 0x12;
            var frame = fp.AddCharacterStuffingToFrame(fp.AddCRCtoFrame(body));

            // The leading 0x12 is an end byte with no start and must be skipped. The first four
            // bytes of a second copy follow in this chunk and are completed by the next call.
            fp.DetectFrame(new byte[] { 0x12 }.Concat(frame).Concat(frame.Take(4)).ToArray());
            fp.DetectFrame(frame.Skip(4).ToArray());

            Assert.Equal(2, detected.Count);
            Assert.All(detected, e => Assert.Equal((FP_Command.SyncCrypt, (byte)0x02), (e.command, e.byte1)));
        }

        [Fact]
        public void AnEncryptedFrameDecryptsWithTheLastIvTakingTheSecondBlockOfALongerOneAndIsDroppedWithAWrongCmac()
        {
            var key = Hex("00112233445566778899AABBCCDDEEFF");
            var crypt = new EvisCrypt(key);
            var previousCipher = crypt.AESEncrypt(key, new byte[16], new byte[20]);
            Assert.Equal(32, previousCipher.Length);
            var payload = Encoding.ASCII.GetBytes("card data 0x6700");
            // The payload is encrypted under the second block of the earlier 32-byte cipher.
            // LastIV is then set to that whole cipher, so decryption has to take its last 16 bytes
            // as the IV.
            var cipher = crypt.AESEncrypt(key, previousCipher.Skip(16).ToArray(), payload);

            var body = new byte[] { 0x11, 0x00, 0x01 }.Concat(cipher).Concat(crypt.AESCMAC(key, payload, EvisCrypt.CMAC_Length.Length_8)).Concat(new byte[] { 0, 0, 0x12 }).ToArray();
            StaticValues.EvisCommunicationKey = key;
            StaticValues.LastIV = previousCipher;
            // The key and IV are shared static values, and the detection below relies on them too.
            var model = new EvisFrameProtocol().DecryptFrame(body);

            Assert.Equal(payload, model.decryptedPayload);
            Assert.Equal(cipher, model.encryptedPayload);
            Assert.Equal(crypt.AESCMAC(key, payload, EvisCrypt.CMAC_Length.Length_8), model.cmac);

            var fp = new EvisFrameProtocol();
            var detected = new List<FrameProtocolDetectdEventArgs>();
            fp.FrameDetected += (s, e) => detected.Add(e);
            fp.DetectFrame(fp.AddCharacterStuffingToFrame(fp.AddCRCtoFrame(body)));
            Assert.Equal(payload, Assert.Single(detected).decryptedPayload);
            // The last three bytes are two zeros and the end byte, so this flips the last CMAC
            // byte. The frame then fails its CMAC check and is dropped.
            body[body.Length - 4] ^= 0x01;
            fp.DetectFrame(fp.AddCharacterStuffingToFrame(fp.AddCRCtoFrame(body)));
            Assert.Single(detected);
        }

        [Fact]
        public void CmacFollowsRfc4493AndTheShortFormIsItsFirstEightBytes()
        {
            var key = Hex("2B7E151628AED2A6ABF7158809CF4F3C");
            var crypt = new EvisCrypt();
            Assert.Equal(Hex("BB1D6929E95937287FA37D129B756746"), crypt.AESCMAC(key, new byte[0]));
            Assert.Equal(Hex("070A16B46B4D4144F79BDD9DD04A287C"), crypt.AESCMAC(key, Hex("6BC1BEE22E409F96E93D7E117393172A")));
            var message = Hex("6BC1BEE22E409F96E93D7E117393172AAE2D8A571E03AC9C9EB76FAC45AF8E5130C81C46A35CE411");
            Assert.Equal(Hex("DFA66747DE9AE63030CA32611497C827"), crypt.AESCMAC(key, message));
            // The eight-byte form is the first half of the full 16-byte tag for the same message.
            Assert.Equal(Hex("DFA66747DE9AE630"), crypt.AESCMAC(key, message, EvisCrypt.CMAC_Length.Length_8));
        }
    }
}
