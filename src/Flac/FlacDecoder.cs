/*
 * Decodes a native FLAC byte stream into integer PCM, either all at once through
 * FlacDecoder.Decode or one frame at a time through FlacStreamReader. Both paths share the same
 * steps: ParseMetadata checks the fLaC marker, reads STREAMINFO and finds the first frame,
 * SeekFrameSync finds each next sync pattern, and ReadFrame parses the header, decodes each
 * subframe through ReadSubframe and ReadResidual, and undoes stereo decorrelation. BitReader gives
 * MSB-first bit access over the byte array. A FrameBuffer holds the per-channel arrays and is
 * reused from frame to frame, so each frame overwrites the previous one. Stream errors surface as
 * FlacException.
 */
using System;
using System.Collections.Generic;

namespace Lyriclib.Flac;

/// <summary>
/// Thrown for malformed, truncated or unsupported stream conditions; Decode and FlacStreamReader
/// catch this type when a frame fails.
/// </summary>
public sealed class FlacException : Exception
{
    public FlacException(string message) : base(message) { }
}

/// <summary>
/// Samples is interleaved, so for stereo it runs L0, R0, L1, R1. FrameCount is the number of
/// samples per channel (the sum of block sizes), not the number of FLAC frames.
/// </summary>
public sealed class FlacAudio
{
    public int SampleRate;
    public int Channels;
    public int BitsPerSample;
    public long TotalSamples;
    public int FrameCount;
    public int[] Samples;

    public float[] ToFloatArray()
    {
        // Maps the signed range of BitsPerSample onto -1..1: for 16 bits the scale is 1/32768, so
        // -32768 becomes -1.0 and 32767 lands just under 1.0.
        float scale = 1f / (1 << (BitsPerSample - 1));
        var result = new float[Samples.Length];
        for (int i = 0; i < Samples.Length; i++)
        {
            result[i] = Samples[i] * scale;
        }
        return result;
    }
}

/// <summary>
/// Reads bits most-significant first from a byte array, starting at a byte offset; reading or
/// skipping past the end throws FlacException.
/// </summary>
internal sealed class BitReader
{
    private readonly byte[] _data;
    private int _bitPos;

    public BitReader(byte[] data, int byteOffset)
    {
        _data = data;
        _bitPos = byteOffset * 8;
    }

    /// <summary>
    /// Rounds a partial byte up, so bit 17 reports byte 3; ReadFrame reads it only after
    /// AlignToByte, when it is exact.
    /// </summary>
    public int BytePosition => (_bitPos + 7) >> 3;
    public int BitPosition => _bitPos;

    public uint ReadBit()
    {
        int bytePos = _bitPos >> 3;
        if (bytePos >= _data.Length)
        {
            throw new FlacException("unexpected end of stream");
        }
        // The first bit of a byte is its top bit, so in-byte position 0 needs a shift of 7.
        int shift = 7 - (_bitPos & 7);
        int bit = (_data[bytePos] >> shift) & 1;
        _bitPos++;
        return (uint)bit;
    }

    public uint ReadBits(int count)
    {
        if (count == 0)
        {
            return 0;
        }
        uint value = 0;
        for (int i = 0; i < count; i++)
        {
            value = (value << 1) | ReadBit();
        }
        return value;
    }

    /// <summary>
    /// Same as ReadBits but accumulates in a ulong, which the 36-bit total-samples field needs.
    /// </summary>
    public ulong ReadBitsLong(int count)
    {
        ulong value = 0;
        for (int i = 0; i < count; i++)
        {
            value = (value << 1) | ReadBit();
        }
        return value;
    }

    /// <summary>
    /// Reads a two's-complement field and sign-extends it: for count 4 and raw 1110 (14) the sign
    /// bit 8 is set, the high bits are filled with ones and the result is -2. A count of 0 reads
    /// nothing and yields 0.
    /// </summary>
    public int ReadSigned(int count)
    {
        if (count <= 0)
        {
            return 0;
        }
        uint raw = ReadBits(count);
        if (count >= 32)
        {
            return (int)raw;
        }
        uint sign = 1u << (count - 1);
        if ((raw & sign) != 0)
        {
            return (int)(raw | (0xFFFFFFFFu << count));
        }
        return (int)raw;
    }

    /// <summary>
    /// Counts zero bits up to and consuming the terminating one bit, so the bits 0001 give 3; used
    /// for Rice quotients and the wasted-bits count.
    /// </summary>
    public int ReadUnary()
    {
        int value = 0;
        while (ReadBit() == 0)
        {
            value++;
        }
        return value;
    }

    /// <summary>
    /// Only checks that the byte holding the new position lies inside the data, then moves without
    /// reading the skipped bits.
    /// </summary>
    public void SkipBits(int count)
    {
        if (count <= 0)
        {
            return;
        }
        if (((_bitPos + count + 7) >> 3) > _data.Length)
        {
            throw new FlacException("unexpected end of stream");
        }
        _bitPos += count;
    }

    public void AlignToByte()
    {
        // At bit 13, rem is 5 and three bits are skipped to reach bit 16.
        int rem = _bitPos & 7;
        if (rem != 0)
        {
            SkipBits(8 - rem);
        }
    }
}

/// <summary>
/// Starts with room for eight channels. Arrays can be longer than the current block, so only the
/// first blockSize entries of each belong to the latest frame.
/// </summary>
internal sealed class FrameBuffer
{
    private int[][] _channels = new int[8][];

    public int[][] Channels => _channels;

    // Allocates only when a channel buffer is missing or too small, so an
    // older, larger array is reused as it is
    public void Ensure(int channelCount, int blockSize)
    {
        if (_channels.Length < channelCount)
        {
            Array.Resize(ref _channels, channelCount);
        }
        for (int c = 0; c < channelCount; c++)
        {
            int[]? existing = _channels[c];
            if (existing is null || existing.Length < blockSize)
            {
                _channels[c] = new int[blockSize];
            }
        }
    }
}

public static class FlacDecoder
{
    /// <summary>
    /// The 14-bit pattern 11111111111110 that starts every frame header.
    /// </summary>
    private const uint FrameSync = 0x3FFE;

    /// <summary>
    /// Decodes every frame into one interleaved list while reusing a single FrameBuffer across
    /// frames.
    /// </summary>
    public static FlacAudio Decode(byte[] data)
    {
        ParseMetadata(data, out int pos, out int streamRate, out int streamChannels, out int streamBits, out long streamTotal);

        var samples = new List<int>(1 << 16);
        var frame = new FrameBuffer();
        int lastChannels = streamChannels;
        int lastBits = streamBits;
        int lastRate = streamRate;
        int frameCount = 0;
        bool stopped = false;
        string? error = null;

        // The loop stops when no further sync is found, when the per-channel sample count reaches
        // the STREAMINFO total, or on the first FlacException. A total of 0 counts as unknown and
        // runs to the end of data.
        while (streamTotal <= 0 || frameCount < streamTotal)
        {
            // A sync match is only a byte pattern; ReadFrame then checks the remaining header
            // codes and throws on invalid ones.
            if (!SeekFrameSync(data, ref pos))
            {
                break;
            }

            try
            {
                lastRate = ReadFrame(
                    data, pos, streamRate, streamChannels, streamBits, frame,
                    out int blockSize, out int fChannels, out int fBits, out int next);

                int[][] ch = frame.Channels;
                // Sample i of every channel is appended before sample i+1, turning the planar
                // arrays into interleaved order.
                for (int i = 0; i < blockSize; i++)
                {
                    for (int c = 0; c < fChannels; c++)
                    {
                        samples.Add(ch[c][i]);
                    }
                }

                lastChannels = fChannels;
                lastBits = fBits;
                // Counting samples per channel keeps frameCount comparable with streamTotal in the
                // loop condition.
                frameCount += blockSize;
                // The next search starts just past this frame's CRC-16, so SeekFrameSync normally
                // finds the following header at once.
                pos = next;
            }
            catch (FlacException ex)
            {
                stopped = true;
                error = ex.Message;
                break;
            }
        }

        // A failure after at least one good frame keeps the samples already decoded; only zero
        // decoded frames throws, with the decode error if there was one.
        if (stopped && frameCount == 0)
        {
            throw new FlacException("frame decode failed: " + error);
        }
        if (frameCount == 0)
        {
            throw new FlacException("no audio frames found");
        }

        // SampleRate is the rate of the last good frame, falling back to STREAMINFO when that
        // frame gave 0; TotalSamples stays the STREAMINFO value even if decoding stopped early.
        return new FlacAudio
        {
            SampleRate = lastRate > 0 ? lastRate : streamRate,
            Channels = lastChannels,
            BitsPerSample = lastBits,
            TotalSamples = streamTotal,
            FrameCount = frameCount,
            Samples = samples.ToArray()
        };
    }

    public static FlacStreamReader Open(byte[] data)
    {
        return new FlacStreamReader(data);
    }

    /// <summary>
    /// Walks the metadata blocks until one has the last-block flag and returns the offset just past
    /// it as the first frame position. Only STREAMINFO (type 0) is decoded; other types are skipped
    /// by their length, and a later STREAMINFO would overwrite an earlier one.
    /// </summary>
    internal static void ParseMetadata(
        byte[] data, out int firstFramePos,
        out int streamRate, out int streamChannels, out int streamBits, out long streamTotal)
    {
        if (data is null || data.Length < 8)
        {
            throw new FlacException("file too small");
        }
        if (data[0] != 'f' || data[1] != 'L' || data[2] != 'a' || data[3] != 'C')
        {
            throw new FlacException("not a FLAC stream (missing fLaC marker)");
        }

        int pos = 4;
        bool last = false;
        bool haveStreamInfo = false;
        streamRate = 0;
        streamChannels = 0;
        streamBits = 0;
        streamTotal = 0;

        while (!last)
        {
            if (pos + 4 > data.Length)
            {
                throw new FlacException("truncated metadata header");
            }

            byte header = data[pos];
            // Each block header is one byte (top bit for the last block, low seven bits for the
            // type) and a 24-bit big-endian length: 0x80 0x00 0x00 0x22 is the last block, type 0,
            // 34 bytes long.
            last = (header & 0x80) != 0;
            int type = header & 0x7F;
            int length = (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
            int blockStart = pos + 4;

            // Checking the declared length before moving pos keeps a corrupt length from jumping
            // past the end of data.
            if (blockStart + length > data.Length)
            {
                throw new FlacException("truncated metadata block");
            }

            if (type == 0x00)
            {
                if (length < 34)
                {
                    throw new FlacException("bad STREAMINFO size");
                }

                var br = new BitReader(data, blockStart);
                br.ReadBits(16); // min block size
                br.ReadBits(16); // max block size
                br.ReadBits(24); // min frame size
                br.ReadBits(24); // max frame size
                // The 80 bits of size bounds before this are read only to advance. Channels and
                // bit depth are stored minus one, so the 3-bit value 001 means 2 channels.
                streamRate = (int)br.ReadBits(20);
                streamChannels = (int)br.ReadBits(3) + 1;
                streamBits = (int)br.ReadBits(5) + 1;
                streamTotal = (long)br.ReadBitsLong(36);
                haveStreamInfo = true;
            }

            pos = blockStart + length;
        }

        if (!haveStreamInfo)
        {
            throw new FlacException("missing STREAMINFO block");
        }
        if (streamRate <= 0 || streamChannels <= 0 || streamBits <= 0)
        {
            throw new FlacException("STREAMINFO has invalid rate/channels/bits");
        }
        // ReadFrame's bit-depth codes also go no higher than 24.
        if (streamBits > 24)
        {
            throw new FlacException("unsupported bit depth: " + streamBits);
        }

        firstFramePos = pos;
    }

    /// <summary>
    /// Scans from pos for 0xFF followed by a byte from 0xF8 to 0xFB, whose first 14 bits equal
    /// FrameSync, so a pos already at a frame start is returned unchanged. With no match, pos
    /// becomes data.Length and later calls also fail.
    /// </summary>
    internal static bool SeekFrameSync(byte[] data, ref int pos)
    {
        for (int i = pos; i + 1 < data.Length; i++)
        {
            if (data[i] != 0xFF)
            {
                continue;
            }
            byte b = data[i + 1];
            if ((b & 0xFC) != 0xF8)
            {
                continue;
            }

            pos = i;
            return true;
        }

        pos = data.Length;
        return false;
    }

    /// <summary>
    /// Decodes one frame into frame's channel arrays and returns its sample rate, with block size,
    /// channel count, bit depth and the byte offset after the frame as out values. The header is
    /// read in fixed order: sync, two flag bits, four codes, a reserved bit, the coded frame
    /// number, then any extra block-size and rate bytes the codes ask for.
    /// </summary>
    internal static int ReadFrame(
        byte[] data, int frameStart, int streamRate, int streamChannels, int streamBits, FrameBuffer frame,
        out int blockSize, out int frameChannels, out int frameBits, out int frameEnd)
    {
        var br = new BitReader(data, frameStart);

        uint sync = br.ReadBits(14);
        if (sync != FrameSync)
        {
            throw new FlacException("bad frame sync");
        }
        br.ReadBit(); // reserved
        br.ReadBit(); // blocking strategy
        int blockSizeCode = (int)br.ReadBits(4);
        int rateCode = (int)br.ReadBits(4);
        int channelMode = (int)br.ReadBits(4);
        int bitsCode = (int)br.ReadBits(3);
        br.ReadBit(); // reserved
        ReadUtf8Number(br);

        if (blockSizeCode == 0)
        {
            throw new FlacException("reserved block size code");
        }
        // Code 1 gives 192, codes 2..5 double 576 per step (3 gives 1152), 6 and 7 read an 8- or
        // 16-bit size minus one, and 8..15 double 256 per step (12 gives 4096).
        if (blockSizeCode == 1)
        {
            blockSize = 192;
        }
        else if (blockSizeCode <= 5)
        {
            blockSize = 576 << (blockSizeCode - 2);
        }
        else if (blockSizeCode == 6)
        {
            blockSize = (int)br.ReadBits(8) + 1;
        }
        else if (blockSizeCode == 7)
        {
            blockSize = (int)br.ReadBits(16) + 1;
        }
        else
        {
            blockSize = 256 << (blockSizeCode - 8);
        }

        // Code 0 reuses the STREAMINFO rate, codes 12..14 read their value after any block-size
        // bytes (code 12 with byte 48 gives 48000 Hz), and 15 throws.
        int frameRate;
        switch (rateCode)
        {
            case 0: frameRate = streamRate; break;
            case 1: frameRate = 88200; break;
            case 2: frameRate = 176400; break;
            case 3: frameRate = 192000; break;
            case 4: frameRate = 8000; break;
            case 5: frameRate = 16000; break;
            case 6: frameRate = 22050; break;
            case 7: frameRate = 24000; break;
            case 8: frameRate = 32000; break;
            case 9: frameRate = 44100; break;
            case 10: frameRate = 48000; break;
            case 11: frameRate = 96000; break;
            case 12: frameRate = (int)br.ReadBits(8) * 1000; break;
            case 13: frameRate = (int)br.ReadBits(16); break;
            case 14: frameRate = (int)br.ReadBits(16) * 10; break;
            default: throw new FlacException("invalid sample rate code");
        }

        // Code 0 takes the STREAMINFO depth; codes 3 and 7 reach the default and throw.
        switch (bitsCode)
        {
            case 0: frameBits = streamBits; break;
            case 1: frameBits = 8; break;
            case 2: frameBits = 12; break;
            case 4: frameBits = 16; break;
            case 5: frameBits = 20; break;
            case 6: frameBits = 24; break;
            default: throw new FlacException("invalid sample size code");
        }

        // Modes 0..7 are 1..8 independent channels; 8, 9 and 10 are left/side, side/right and
        // mid/side stereo.
        if (channelMode <= 7)
        {
            frameChannels = channelMode + 1;
        }
        else if (channelMode <= 10)
        {
            frameChannels = 2;
        }
        else
        {
            throw new FlacException("invalid channel assignment");
        }

        // Every frame must match the STREAMINFO channel count, which keeps the interleaved output
        // consistent.
        if (frameChannels != streamChannels)
        {
            throw new FlacException("channel count changed mid-stream");
        }

        // crc8
        br.SkipBits(8);

        frame.Ensure(frameChannels, blockSize);
        int[][] channels = frame.Channels;

        for (int c = 0; c < frameChannels; c++)
        {
            int subBits = frameBits;
            // The side channel carries one extra bit because the difference of two samples can
            // need one bit more than either sample.
            bool side =
                (channelMode == 8 && c == 1) ||
                (channelMode == 9 && c == 0) ||
                (channelMode == 10 && c == 1);
            if (side)
            {
                subBits++;
            }

            ReadSubframe(br, subBits, blockSize, channels[c]);
        }

        // Left/side: channel 1 holds side and becomes right = left - side.
        if (channelMode == 8)
        {
            var left = channels[0];
            var right = channels[1];
            for (int i = 0; i < blockSize; i++)
            {
                right[i] = left[i] - right[i];
            }
        }
        else if (channelMode == 9)
        {
            // Side/right: channel 0 holds side and becomes left = side + right.
            var side = channels[0];
            var right = channels[1];
            for (int i = 0; i < blockSize; i++)
            {
                side[i] = right[i] + side[i];
            }
        }
        else if (channelMode == 10)
        {
            // Mid/side: mid lost its low bit, which is restored from side's parity. With mid 3 and
            // side 1, mm is 7, left is (7+1)>>1 = 4 and right is (7-1)>>1 = 3.
            var mid = channels[0];
            var side = channels[1];
            for (int i = 0; i < blockSize; i++)
            {
                int m = mid[i];
                int s = side[i];
                int mm = (m << 1) | (s & 1);
                mid[i] = (mm + s) >> 1;
                side[i] = (mm - s) >> 1;
            }
        }

        // Subframes end at any bit, so padding to a byte boundary puts the reader on the CRC-16,
        // and the position after it is the next frame start.
        br.AlignToByte();
        br.SkipBits(16); // crc16

        frameEnd = br.BytePosition;
        return frameRate;
    }

    /// <summary>
    /// Skips the frame or sample number, coded like extended UTF-8. The leading ones of the first
    /// byte give the count of continuation bytes: 0xC5 has one and 0xFE has six. 0x80..0xBF and
    /// 0xFF throw, and the value is discarded.
    /// </summary>
    private static void ReadUtf8Number(BitReader br)
    {
        uint b0 = br.ReadBits(8);
        if ((b0 & 0x80) == 0)
        {
            return;
        }

        int extra;
        if ((b0 & 0xE0) == 0xC0)
        {
            extra = 1;
        }
        else if ((b0 & 0xF0) == 0xE0)
        {
            extra = 2;
        }
        else if ((b0 & 0xF8) == 0xF0)
        {
            extra = 3;
        }
        else if ((b0 & 0xFC) == 0xF8)
        {
            extra = 4;
        }
        else if ((b0 & 0xFE) == 0xFC)
        {
            extra = 5;
        }
        else if (b0 == 0xFE)
        {
            extra = 6;
        }
        else
        {
            throw new FlacException("invalid UTF-8 frame number");
        }

        for (int i = 0; i < extra; i++)
        {
            br.ReadBits(8);
        }
    }

    /// <summary>
    /// Decodes one subframe into output[0..blockSize). Constant (0) and verbatim (1) shift each
    /// value as read. Fixed (8..12, order 0..4) and LPC (32..63, order 1..32) predict on the
    /// reduced values and shift the whole block afterwards. Types 2..7 and 13..31 throw.
    /// </summary>
    private static void ReadSubframe(BitReader br, int bits, int blockSize, int[] output)
    {
        if (br.ReadBit() != 0)
        {
            throw new FlacException("subframe padding bit set");
        }

        uint type = br.ReadBits(6);
        bool wasted = br.ReadBit() != 0;
        int wastedBits = 0;
        if (wasted)
        {
            // The count is unary plus one, so a set flag followed by the bits 01 means two wasted
            // bits, and samples are then read that many bits narrower.
            wastedBits = br.ReadUnary() + 1;
            bits -= wastedBits;
            if (bits <= 0)
            {
                throw new FlacException("invalid wasted-bits count");
            }
        }

        if (type == 0)
        {
            int value = br.ReadSigned(bits) << wastedBits;
            for (int i = 0; i < blockSize; i++)
            {
                output[i] = value;
            }
            return;
        }

        if (type == 1)
        {
            for (int i = 0; i < blockSize; i++)
            {
                output[i] = br.ReadSigned(bits) << wastedBits;
            }
            return;
        }

        if (type >= 8 && type <= 12)
        {
            int order = (int)type - 8;
            // The fixed order is at most 4 here, but a block can still be shorter than that.
            if (order > blockSize)
            {
                throw new FlacException("fixed order larger than block");
            }

            // Warm-up samples are stored as read, at the reduced width, and seed the predictor.
            for (int i = 0; i < order; i++)
            {
                output[i] = br.ReadSigned(bits);
            }

            int[] residual = new int[blockSize - order];
            ReadResidual(br, blockSize, order, residual);

            // With order 2, output[i-1] = 10 and output[i-2] = 7, the prediction is 2*10 - 7 = 13,
            // and the residual is added to it.
            for (int i = order; i < blockSize; i++)
            {
                int pred;
                switch (order)
                {
                    case 0:
                        pred = 0;
                        break;
                    case 1:
                        pred = output[i - 1];
                        break;
                    case 2:
                        pred = 2 * output[i - 1] - output[i - 2];
                        break;
                    case 3:
                        pred = 3 * output[i - 1] - 3 * output[i - 2] + output[i - 3];
                        break;
                    default:
                        pred = 4 * output[i - 1] - 6 * output[i - 2] + 4 * output[i - 3] - output[i - 4];
                        break;
                }
                output[i] = residual[i - order] + pred;
            }

            if (wastedBits != 0)
            {
                for (int i = 0; i < blockSize; i++)
                {
                    output[i] <<= wastedBits;
                }
            }
            return;
        }

        if (type >= 32)
        {
            int order = (int)type - 31;
            if (order > blockSize)
            {
                throw new FlacException("LPC order larger than block");
            }

            for (int i = 0; i < order; i++)
            {
                output[i] = br.ReadSigned(bits);
            }

            // A precision field of 15 is reserved; otherwise coefficients are 1..15 bits wide.
            int precisionMinus1 = (int)br.ReadBits(4);
            if (precisionMinus1 == 15)
            {
                throw new FlacException("invalid LPC precision");
            }
            int precision = precisionMinus1 + 1;
            // The quantization shift is signed; a negative value is applied below as a left shift.
            int shift = br.ReadSigned(5);

            var coeffs = new int[order];
            for (int i = 0; i < order; i++)
            {
                coeffs[i] = br.ReadSigned(precision);
            }

            int[] residual = new int[blockSize - order];
            ReadResidual(br, blockSize, order, residual);

            for (int i = order; i < blockSize; i++)
            {
                // The sum is kept in a long so that products of coefficients and samples cannot
                // overflow int; coefficient j multiplies the sample j+1 places back.
                long sum = 0;
                for (int j = 0; j < order; j++)
                {
                    sum += (long)coeffs[j] * output[i - 1 - j];
                }
                int lpc = shift >= 0 ? (int)(sum >> shift) : (int)(sum << -shift);
                output[i] = residual[i - order] + lpc;
            }

            if (wastedBits != 0)
            {
                for (int i = 0; i < blockSize; i++)
                {
                    output[i] <<= wastedBits;
                }
            }
            return;
        }

        throw new FlacException("reserved subframe type " + type);
    }

    /// <summary>
    /// Reads the partitioned Rice residual into residual[0..blockSize-order). Method 0 uses 4-bit
    /// parameters with escape 15, method 1 uses 5-bit parameters with escape 31. An escaped
    /// partition stores raw signed values of a 5-bit width, where width 0 means all zeros.
    /// </summary>
    private static void ReadResidual(BitReader br, int blockSize, int order, int[] residual)
    {
        uint codingMethod = br.ReadBits(2);
        if (codingMethod > 1)
        {
            throw new FlacException("invalid residual coding method");
        }

        int paramBits = codingMethod == 0 ? 4 : 5;
        int escape = codingMethod == 0 ? 15 : 31;

        int partitionOrder = (int)br.ReadBits(4);
        int partitions = 1 << partitionOrder;
        // Every partition holds blockSize >> partitionOrder samples; the first one leaves out the
        // warm-up samples.
        int partitionSamples = blockSize >> partitionOrder;
        if (partitionSamples == 0)
        {
            throw new FlacException("invalid residual partition order");
        }

        int idx = 0;
        for (int p = 0; p < partitions; p++)
        {
            // With blockSize 4096, order 2 and partition order 4 there are 16 partitions of 256
            // residuals, the first holding 254.
            int count = partitionSamples - (p == 0 ? order : 0);
            if (count < 0)
            {
                throw new FlacException("residual partition smaller than predictor order");
            }

            int param = (int)br.ReadBits(paramBits);
            if (param == escape)
            {
                int bits = (int)br.ReadBits(5);
                for (int i = 0; i < count; i++)
                {
                    residual[idx++] = bits == 0 ? 0 : br.ReadSigned(bits);
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    // A unary quotient and param low bits form a zigzag-folded value, where even
                    // maps to non-negative and odd to negative. With param 2, quotient 1 and low
                    // bits 01, folded is 5 and the residual is (5>>1) ^ -1 = -3; folded 4 gives 2.
                    int msbs = br.ReadUnary();
                    uint lsbs = param == 0 ? 0 : br.ReadBits(param);
                    uint folded = ((uint)msbs << param) | lsbs;
                    residual[idx++] = (int)(folded >> 1) ^ -(int)(folded & 1);
                }
            }
        }

        // When blockSize is not a multiple of the partition count, the partitions cover fewer
        // residuals than the array holds, which this check rejects.
        if (idx != blockSize - order)
        {
            throw new FlacException("residual element count mismatch");
        }
    }
}

/// <summary>
/// The constructor parses metadata and throws FlacException on a bad header. TryReadFrame then
/// decodes one frame per call, and after a missing sync or a decode failure _finished latches and
/// later calls return false.
/// </summary>
public sealed class FlacStreamReader
{
    private readonly byte[] _data;
    private int _pos;
    private readonly int _streamRate;
    private readonly int _streamChannels;
    private readonly int _streamBits;
    private bool _finished;
    private readonly FrameBuffer _frame = new();

    public int SampleRate { get; }
    public int Channels { get; }
    public int BitsPerSample { get; }
    public long TotalSamples { get; }
    public int DecodedFrames { get; private set; }

    public FlacStreamReader(byte[] data)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        _data = data;
        FlacDecoder.ParseMetadata(data, out int pos, out int rate, out int channels, out int bits, out long total);
        _pos = pos;
        _streamRate = rate;
        _streamChannels = channels;
        _streamBits = bits;
        SampleRate = rate;
        Channels = channels;
        BitsPerSample = bits;
        TotalSamples = total;
    }

    public bool Finished => _finished;

    /// <summary>
    /// On success channels is the shared FrameBuffer array, overwritten by the next call. Only the
    /// first frameCount entries of the first Channels arrays hold this frame; later array slots may
    /// be null or stale.
    /// </summary>
    public bool TryReadFrame(out int[][] channels, out int frameCount)
    {
        channels = null!;
        frameCount = 0;

        if (_finished)
        {
            return false;
        }

        if (!FlacDecoder.SeekFrameSync(_data, ref _pos))
        {
            _finished = true;
            return false;
        }

        try
        {
            FlacDecoder.ReadFrame(
                _data, _pos, _streamRate, _streamChannels, _streamBits, _frame,
                out int blockSize, out _, out _, out int next);
            _pos = next;
            // Counts samples per channel, not FLAC frames.
            DecodedFrames += blockSize;
            channels = _frame.Channels;
            frameCount = blockSize;
            return true;
        }
        catch (FlacException)
        {
            _finished = true;
            return false;
        }
    }
}
