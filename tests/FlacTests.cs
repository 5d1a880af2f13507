/*
 * Checks the FLAC side of LyriclibApi against files from Host's data folder. Whole-file and
 * frame-by-frame decodes must give exactly the PCM the files were encoded from, and bad or
 * truncated input must give null with a fixed reason. Decoded audio must become an AudioClip
 * scaled to floats. The last two tests start a Host and check which tracks may be registered with
 * CustomBoomboxMusic's AudioManager.Tracks.
 */
using System.Text;
using CustomBoomboxMusic;
using Lyriclib.Flac;
using UnityEngine;
using Xunit;

namespace Lyriclib.Tests;

public class FlacTests
{
    // The little-endian PCM that the test file was encoded from.
    private static int[] Pcm(string name, int bytesPerSample)
    {
        byte[] raw = File.ReadAllBytes(Host.Data(name));
        var samples = new int[raw.Length / bytesPerSample];
        for (int i = 0; i < samples.Length; i++)
        {
            // Bytes are read from the highest down, so the file's last byte of each sample ends up
            // most significant. The integer division above drops a trailing partial sample.
            int value = 0;
            for (int b = bytesPerSample - 1; b >= 0; b--)
            {
                value = (value << 8) | raw[i * bytesPerSample + b];
            }
            // Shifting left and then arithmetically right by the unused high bits sign-extends the
            // value. For 16-bit bytes 00 80, value is 0x8000 and becomes -32768; for 24-bit FF FF
            // FF it becomes -1.
            int unused = 32 - 8 * bytesPerSample;
            samples[i] = (value << unused) >> unused;
        }
        return samples;
    }

    /// <summary>
    /// Both files are 8000 Hz, and Samples is compared as one interleaved list, in the same order
    /// Pcm reads the raw file.
    /// </summary>
    [Theory]
    [InlineData("stereo16", 2, 16)]
    [InlineData("mono24", 1, 24)]
    public void DecodeFile_GivesTheEncodersPcm(string name, int channels, int bits)
    {
        FlacAudio? audio = LyriclibApi.DecodeFile(Host.Data(name + ".flac"), out string? error);

        Assert.Null(error);
        Assert.Equal((8000, channels, bits), (audio!.SampleRate, audio.Channels, audio.BitsPerSample));
        Assert.Equal(Pcm(name + ".raw", bits / 8), audio.Samples);
    }

    [Fact]
    public void Decode_GivesNullWithAReason_AndKeepsTheFramesBeforeABadOne()
    {
        byte[] flac = File.ReadAllBytes(Host.Data("stereo16.flac"));

        Assert.Null(LyriclibApi.DecodeFile("", out string? error));
        Assert.Equal("no path given", error);
        Assert.Null(LyriclibApi.DecodeFile(Host.Data("missing.flac"), out error));
        Assert.StartsWith("could not read the file", error);
        Assert.Null(LyriclibApi.Decode(Array.Empty<byte>(), out error));
        Assert.Equal("no data given", error);
        Assert.False(LyriclibApi.IsFlac(Encoding.ASCII.GetBytes("RIFF....WAVE")));
        Assert.Null(LyriclibApi.Decode(Encoding.ASCII.GetBytes("RIFF....WAVE"), out error));
        Assert.StartsWith("not a native FLAC stream", error);

        // The metadata ends at the first frame; cut inside that frame, nothing decodes.
        FlacDecoder.ParseMetadata(flac, out int firstFrame, out _, out _, out _, out _);
        // firstFrame is the byte offset where audio frames begin, so a cut 100 bytes past it
        // leaves no complete frame and the whole decode fails.
        Assert.Null(LyriclibApi.Decode(flac[..(firstFrame + 100)], out error));
        Assert.Equal("frame decode failed: unexpected end of stream", error);

        // Cut in the last frame, the frames before it are kept.
        FlacAudio? partial = LyriclibApi.Decode(flac[..(flac.Length - 100)], out error);
        Assert.Null(error);
        Assert.Equal(3 * 1024, partial!.FrameCount);
        Assert.Equal(Pcm("stereo16.raw", 2)[..(3 * 1024 * 2)], partial.Samples);
    }

    [Fact]
    public void Open_YieldsTheSamePcmFrameByFrame()
    {
        // Each TryReadFrame yields one frame as per-channel arrays plus its sample count, and
        // returns false at the end. 4000 samples in 4 frames means three frames of 1024 and a last
        // frame of 928.
        FlacStreamReader reader = FlacDecoder.Open(File.ReadAllBytes(Host.Data("stereo16.flac")));
        var samples = new List<int>();
        int frames = 0;
        while (reader.TryReadFrame(out int[][] channels, out int count))
        {
            frames++;
            for (int i = 0; i < count; i++)
            {
                samples.Add(channels[0][i]);
                samples.Add(channels[1][i]);
            }
        }

        Assert.Equal(4, frames);
        Assert.True(reader.Finished);
        Assert.Equal(4000, reader.DecodedFrames);
        Assert.Equal(Pcm("stereo16.raw", 2), samples);
    }

    [Fact]
    public void CreateClip_HasTheLengthChannelsRateAndScaledData()
    {
        // Four interleaved values over two channels make 2 sample frames, and at 4 Hz that is 2 /
        // 4 = 0.5 s. Each 16-bit value is divided by 32768, so -32768 becomes -1, 16384 becomes
        // 0.5 and 8192 becomes 0.25.
        var audio = new FlacAudio { SampleRate = 4, Channels = 2, BitsPerSample = 16, Samples = new[] { -32768, 16384, 0, 8192 } };

        AudioClip clip = LyriclibApi.CreateClip(audio, "clip");

        Assert.Equal((2, 2, 4, 0.5f), (clip.samples, clip.channels, clip.frequency, clip.length));
        var data = new float[4];
        clip.GetData(data, 0);
        Assert.Equal(new[] { -1f, 0.5f, 0f, 0.25f }, data);
        Assert.Throws<ArgumentException>(() => LyriclibApi.CreateClip(new FlacAudio { SampleRate = 4, Channels = 2 }, "empty"));
    }

    [Fact]
    public void TryRegisterTrack_TakesATrackOnceAndOnlyInAMusicFolder()
    {
        using var host = new Host();
        host.Start(0);
        AudioClip clip = AudioClip.Create("clip", 10, 1, 10, false);
        string track = Path.Combine(host.MusicDir, "a.flac");
        string plugins = Path.Combine(host.Root, "plugins");

        Assert.True(LyriclibApi.IsFlacSupportEnabled);
        Assert.True(LyriclibApi.IsBoomboxAvailable);
        Assert.True(LyriclibApi.IsInCustomBoomboxMusicFolder(Path.Combine(plugins, "Pack", "CustomBoomboxMusic", "x", "b.flac")));
        Assert.False(LyriclibApi.IsInCustomBoomboxMusicFolder(Path.Combine(plugins, "Pack", "b.flac")));
        Assert.False(LyriclibApi.IsInCustomBoomboxMusicFolder(Path.Combine(host.Root, "notplugins", "CustomBoomboxMusic", "b.flac")));
        // 0xCBF43926 is the standard CRC-32 check value for the ASCII digits 123456789.
        Assert.Equal(0xCBF43926u, LyriclibApi.ComputeTrackCrc(Encoding.ASCII.GetBytes("123456789")));

        Assert.False(LyriclibApi.TryRegisterTrack(Path.Combine(plugins, "b.flac"), clip, 1, out string? error));
        Assert.Equal("the file is not in a CustomBoomboxMusic music folder", error);
        // A second registration with the same third argument, 1, is refused. Registration is read
        // back from AudioManager.Tracks, as the Clear below shows.
        Assert.True(LyriclibApi.TryRegisterTrack(track, clip, 1, out error));
        Assert.True(LyriclibApi.IsTrackRegistered(1));
        Assert.False(LyriclibApi.TryRegisterTrack(track, clip, 1, out error));
        Assert.Equal("the same track is registered already", error);

        // Once CustomBoomboxMusic drops it, the track is no longer registered.
        AudioManager.Tracks.Clear();
        Assert.False(LyriclibApi.IsTrackRegistered(1));
    }

    [Fact]
    public void LoadTrack_RegistersTheSameBytesOnce_AndAFailureLeavesNoClipBehind()
    {
        using var host = new Host();
        host.Start(0);
        string first = Path.Combine(host.MusicDir, "first.flac");
        string copy = Path.Combine(host.MusicDir, "copy.flac");
        string outside = Path.Combine(host.Root, "outside.flac");
        foreach (string path in new[] { first, copy, outside })
        {
            File.Copy(Host.Data("stereo16.flac"), path);
        }

        // The clip is named after the file without its extension. copy.flac has the same bytes as
        // first.flac and is refused, so identity follows content, not path. Afterwards only one
        // AudioClip exists, so each refused load removed the clip it made.
        AudioClip? clip = LyriclibApi.LoadTrack(first, out string? error);
        Assert.Equal("first", clip!.name);
        Assert.Equal(first, Assert.Single(AudioManager.Tracks).FilePath);

        Assert.Null(LyriclibApi.LoadTrack(copy, out error));
        Assert.Equal("the same track is registered already", error);
        Assert.Null(LyriclibApi.LoadTrack(outside, out error));
        Assert.Single(Resources.FindObjectsOfTypeAll<AudioClip>());
        Assert.Single(AudioManager.Tracks);
    }
}
