/*
 * Checks ModbusProtocol's RTU and ASCII packers and unpackers against fixed frames. A frame built
 * in SLAVE mode packs a request and reads a reply, and one built in MASTER mode reads a request
 * and packs a reply, so each test covers one side of an exchange. Unpacking reports problems in
 * err rather than throwing. It sets CHK_ERROR when the CRC or LRC doesn't match, and FRAME_ERROR
 * for frames that are too short, overrun their byte count or lack ASCII framing. A frame failing
 * its check leaves ret_data null.
 */
using System.Text;
using Xunit;
using static PL2100_Utilities.ModbusProtocol;

namespace PL2100_Utilities.Tests
{
    public class ModbusProtocolTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so no test sees another test's
        /// protocol object.
        /// </summary>
        ModbusProtocol modbus = new ModbusProtocol();

        static byte[] Ascii(string frame)
        {
            // ASCII frames end in CR LF, so test strings hold just the ':' and the hex text.
            return Encoding.ASCII.GetBytes(frame + "\r\n");
        }

        [Fact]
        public void RtuSlavePacksRequestAndReadsReply()
        {
            MODBUS_FRAME req = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE, 0x01, 0x03, 0x0000, 0x000A);
            // Slave, function, start address and quantity as big-endian pairs, then the two CRC
            // bytes.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, modbus.packModbusRTU(req));

            MODBUS_FRAME reply = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            modbus.unpackModbusRTU(ref reply, new byte[] { 0x01, 0x03, 0x04, 0x00, 0x0A, 0x01, 0x02, 0x5A, 0x60 });
            Assert.Equal(MODBUS_EXCEPTION.NO_ERROR, reply.err);
            // nBytes comes from the byte-count field, the third byte of the reply.
            Assert.Equal(4, reply.nBytes);
            Assert.Equal(new byte[] { 0x00, 0x0A, 0x01, 0x02 }, reply.ret_data);
        }

        [Fact]
        public void RtuSlaveWriteMultipleCarriesByteCountAndDataAndItsReplyNoData()
        {
            MODBUS_FRAME req = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE, 0x01, 0x10, 0x0001, 0x0002, new byte[] { 0x00, 0x0A, 0x01, 0x02 });
            // A write carries a byte count after the quantity: 2 registers times 2 bytes gives 4.
            Assert.Equal(new byte[] { 0x01, 0x10, 0x00, 0x01, 0x00, 0x02, 0x04, 0x00, 0x0A, 0x01, 0x02, 0x92, 0x30 }, modbus.packModbusRTU(req));

            MODBUS_FRAME reply = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            modbus.unpackModbusRTU(ref reply, new byte[] { 0x01, 0x10, 0x00, 0x01, 0x00, 0x02, 0x10, 0x08 });
            Assert.Equal(MODBUS_EXCEPTION.NO_ERROR, reply.err);
            Assert.Equal(0x10, reply.function);
            // The write reply echoes start and quantity with no byte count, so no data is stored.
            Assert.Null(reply.ret_data);
        }

        [Fact]
        public void RtuMasterReadsRequestAndPacksReply()
        {
            MODBUS_FRAME req = new MODBUS_FRAME(MODBUS_OP_MODE.MASTER);
            modbus.unpackModbusRTU(ref req, new byte[] { 0x11, 0x03, 0x00, 0x6B, 0x00, 0x03, 0x76, 0x87 });
            Assert.Equal(MODBUS_EXCEPTION.NO_ERROR, req.err);
            // 0x006B is start address 107, and 0x0003 is a quantity of three registers.
            Assert.Equal(new[] { 0x11, 0x03, 0x006B, 0x0003 }, new[] { req.slaveID, req.function, req.startAddress, req.quantity });

            MODBUS_FRAME reply = new MODBUS_FRAME(MODBUS_OP_MODE.MASTER, 0x11, 0x03, 0x006B, 0x0003, new byte[] { 0xAE, 0x41, 0x56, 0x52, 0x43, 0x40 });
            reply.nBytes = 6;
            Assert.Equal(new byte[] { 0x11, 0x03, 0x06, 0xAE, 0x41, 0x56, 0x52, 0x43, 0x40, 0x49, 0xAD }, modbus.packModbusRTU(reply));
        }

        [Fact]
        public void RtuExceptionReplyCarriesOnlyItsCode()
        {
            // 0x83 is function 0x03 with the high bit set, marking an exception reply; start and
            // quantity are left out of the packed frame.
            MODBUS_FRAME reply = new MODBUS_FRAME(MODBUS_OP_MODE.MASTER, 0x01, 0x83, 0x0000, 0x0000);
            reply.exceptionCode = 0x02;
            byte[] frame = modbus.packModbusRTU(reply);
            Assert.Equal(new byte[] { 0x01, 0x83, 0x02, 0xC0, 0xF1 }, frame);

            MODBUS_FRAME read = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            modbus.unpackModbusRTU(ref read, frame);
            // err speaks only to framing and check; the exception code read from the frame lands
            // in exceptionCode.
            Assert.Equal(MODBUS_EXCEPTION.NO_ERROR, read.err);
            Assert.Equal(0x02, read.exceptionCode);
            Assert.Null(read.ret_data);
        }

        [Fact]
        public void RtuBadFramesAreReported()
        {
            // One data byte changed on the line: the CRC no longer matches.
            MODBUS_FRAME changed = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            modbus.unpackModbusRTU(ref changed, new byte[] { 0x01, 0x03, 0x04, 0x00, 0x0B, 0x01, 0x02, 0x5A, 0x60 });
            Assert.Equal(MODBUS_EXCEPTION.CHK_ERROR, changed.err);
            Assert.Null(changed.ret_data);

            MODBUS_FRAME shortFrame = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            // A single byte is shorter than any frame.
            modbus.unpackModbusRTU(ref shortFrame, new byte[] { 0x01 });
            Assert.Equal(MODBUS_EXCEPTION.FRAME_ERROR, shortFrame.err);

            // The byte count says 10, but only 4 data bytes follow.
            MODBUS_FRAME overrun = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            modbus.unpackModbusRTU(ref overrun, new byte[] { 0x01, 0x03, 0x0A, 0x00, 0x0A, 0x01, 0x02, 0x33, 0xA1 });
            Assert.Equal(MODBUS_EXCEPTION.FRAME_ERROR, overrun.err);
            // nBytes stays at zero, so the false count of 10 is not kept.
            Assert.Equal(0, overrun.nBytes);
        }

        [Fact]
        public void AsciiSlavePacksRequestAndReadsReply()
        {
            MODBUS_FRAME req = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE, 0x01, 0x03, 0x0000, 0x000A);
            // The LRC is the two's complement of the byte sum: 01+03+00+00+00+0A is 0x0E, and
            // 0x100 minus 0x0E gives F2.
            Assert.Equal(Ascii(":01030000000AF2"), modbus.packModbusASCII(req));

            MODBUS_FRAME reply = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            modbus.unpackModbusASCII(ref reply, Ascii(":010304000A0102EB"));
            Assert.Equal(MODBUS_EXCEPTION.NO_ERROR, reply.err);
            Assert.Equal(new byte[] { 0x00, 0x0A, 0x01, 0x02 }, reply.ret_data);
        }

        [Fact]
        public void AsciiMasterReadsRequestAndPacksReply()
        {
            MODBUS_FRAME req = new MODBUS_FRAME(MODBUS_OP_MODE.MASTER);
            // Here the sum 11+03+00+6B+00+03 is 0x82, giving LRC 0x7E.
            modbus.unpackModbusASCII(ref req, Ascii(":1103006B00037E"));
            Assert.Equal(MODBUS_EXCEPTION.NO_ERROR, req.err);
            Assert.Equal(new[] { 0x11, 0x03, 0x006B, 0x0003 }, new[] { req.slaveID, req.function, req.startAddress, req.quantity });

            MODBUS_FRAME reply = new MODBUS_FRAME(MODBUS_OP_MODE.MASTER, 0x11, 0x03, 0x006B, 0x0003, new byte[] { 0xAE, 0x41, 0x56, 0x52, 0x43, 0x40 });
            reply.nBytes = 6;
            // The bytes sum to 0x234, whose low byte 0x34 gives LRC 0xCC.
            Assert.Equal(Ascii(":110306AE4156524340CC"), modbus.packModbusASCII(reply));
        }

        [Fact]
        public void AsciiWrongLrcIsCheckError()
        {
            MODBUS_FRAME reply = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            // The right LRC for this frame is EB, so EC fails the check.
            modbus.unpackModbusASCII(ref reply, Ascii(":010304000A0102EC"));
            Assert.Equal(MODBUS_EXCEPTION.CHK_ERROR, reply.err);
            Assert.Null(reply.ret_data);
        }

        [Theory]
        // No ':' at the start, no CR LF at the end, and too short.
        [InlineData("01030000000AF2\r\n")]
        [InlineData(":01030000000AF2  ")]
        [InlineData(":0103F\r\n")]
        public void AsciiBadFramingIsFrameError(string frame)
        {
            MODBUS_FRAME reply = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            // Bytes are taken as written, without the CR LF the Ascii helper adds.
            modbus.unpackModbusASCII(ref reply, Encoding.ASCII.GetBytes(frame));
            Assert.Equal(MODBUS_EXCEPTION.FRAME_ERROR, reply.err);
        }
    }
}
