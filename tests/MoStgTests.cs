/*
 * Tests MoStg reads and writes on a seeded store in a new temporary folder, which SetMoFilePath
 * selects before each test and Dispose deletes afterwards. Node paths are passed with backslashes,
 * while the store holds each node as a folder with a __Value__ file.
 */
using System;
using System.IO;
using StructStorageInterface;
using Xunit;

public class MoStgTests : IDisposable
{
    readonly string store = Repo.SeedMo(Path.Combine(Path.GetTempPath(), "MoStgTests-" + Guid.NewGuid().ToString("N")));

    public MoStgTests()
    {
        MoStg.SetMoFilePath(store);
    }

    public void Dispose()
    {
        Directory.Delete(store, true);
    }

    [Fact]
    public void ValueWrittenReadsBackAndStandsInTheFile()
    {
        // Multibyte text round-trips and makes up the whole content of the node's file.
        Assert.Equal(0, MoStg.WriteMoValue("DMAcc\\ServerID\\__Value__", "サーバー-server-0123456789"));
        Assert.Equal("サーバー-server-0123456789", MoStg.ReadMoValue("DMAcc\\ServerID\\__Value__"));
        Assert.Equal("サーバー-server-0123456789", File.ReadAllText(Path.Combine(store, "DMAcc/ServerID/__Value__")));

        // A shorter value leaves no tail of the longer one behind.
        Assert.Equal(0, MoStg.WriteMoValue("DMAcc\\ServerID\\__Value__", "short"));
        Assert.Equal("short", MoStg.ReadMoValue("DMAcc\\ServerID\\__Value__"));
    }

    [Fact]
    public void BinaryValueReadsBack()
    {
        byte[] bytes = { 0, 1, 0xFE, 0xFF, 0x80, 42 }, read;
        int size = 0;
        Assert.Equal(0, MoStg.WriteMoBinaryValue("DMAcc\\AppAuth\\ServCred0\\AAuthData\\__Value__", bytes, bytes.Length));
        Assert.Equal(0, MoStg.ReadMoBinaryValue("DMAcc\\AppAuth\\ServCred0\\AAuthData\\__Value__", out read, ref size));
        Assert.Equal(bytes, read);
        Assert.Equal(bytes.Length, size);
    }

    [Fact]
    public void MissingStoreStorageOrStreamAndEmptyStream()
    {
        // Reading a seeded empty node gives null; a missing storage gives -3, a missing stream -4,
        // and a store path that does not exist -1.
        Assert.Null(MoStg.ReadMoValue("DevInfo\\Man\\__Value__"));
        Assert.Equal(-3, MoStg.WriteMoValue("DevInfo\\Nothing\\__Value__", "x"));
        Assert.Equal(-4, MoStg.WriteMoValue("DevInfo\\Man\\Nothing", "x"));

        MoStg.SetMoFilePath(Path.Combine(store, "absent.stg"));
        Assert.Equal(-1, MoStg.WriteMoValue("DevInfo\\Man\\__Value__", "x"));
    }
}
