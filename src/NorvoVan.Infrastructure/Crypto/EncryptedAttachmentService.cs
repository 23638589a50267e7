/*
 * Stores attachments as per-id files encrypted with AES-GCM in chunks, and decrypts or verifies
 * them. Each file's key comes from the workspace master key via HKDF, with the id as salt. Each
 * chunk's nonce joins a random per-file prefix with the chunk index. EncryptAsync writes a header,
 * one record per input read and an empty final record; DecryptAsync reads that layout back and
 * checks each record before writing its plaintext.
 */
using System.Buffers;
using System.Security.Cryptography;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

public sealed class EncryptedAttachmentService : IEncryptedAttachmentService
{
    private static readonly byte[] Magic = "SLOATTA2"u8.ToArray();
    /// <summary>
    /// Stored in the header, so DecryptAsync sizes its buffers from the file's value and accepts up
    /// to 4 MiB.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    private LocalPaths paths; private IWorkspaceKeyProvider keys;
    public EncryptedAttachmentService(LocalPaths paths, IWorkspaceKeyProvider keys) { this.paths=paths; this.keys=keys; }

    public async Task<Guid> EncryptAsync(Stream plaintext, CancellationToken cancellationToken = default)
    {
        var id = Guid.NewGuid(); paths.EnsureDirectories();
        // Data is written under a staging name and moved to the final name only after the final
        // record is flushed; the finally block deletes any leftover staging file.
        var destination = Path.Combine(paths.AttachmentsDirectory, id.ToString("N") + ".sloa"); var staging = destination + ".staging-owned";
        var master = await keys.GetOrCreateAsync(cancellationToken);
        var salt=id.ToByteArray(); var key=KeyDerivation.Derive(master,"attachment",32,salt); var prefix=RandomNumberGenerator.GetBytes(8);
        var buffer=ArrayPool<byte>.Shared.Rent(ChunkSize);
        try {
            await using (var output=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true))
            {
                // Header is magic, chunk size, 16-byte salt and 8-byte nonce prefix, 36 bytes in
                // all, which is the length DecryptAsync reads.
                await output.WriteAsync(Magic,cancellationToken); await output.WriteAsync(BitConverter.GetBytes(ChunkSize),cancellationToken); await output.WriteAsync(salt,cancellationToken); await output.WriteAsync(prefix,cancellationToken);
                using var aes=new AesGcm(key,16); uint index=0;
                // Each read becomes one record, so short reads give short chunks. For example, 2.5
                // MiB read in full reads gives records 0 and 1 of 1 MiB each, record 2 of 0.5 MiB,
                // then the terminator as record 3. Empty input gives only the terminator at index
                // 0.
                while(true){ var n=await plaintext.ReadAsync(buffer.AsMemory(0,ChunkSize),cancellationToken); if(n==0)break; await WriteChunkAsync(output,aes,prefix,index++,buffer.AsMemory(0,n),false,cancellationToken); }
                // The empty final record lets decryption tell a complete file from one cut off at
                // a record boundary.
                await WriteChunkAsync(output,aes,prefix,index,ReadOnlyMemory<byte>.Empty,true,cancellationToken); await output.FlushAsync(cancellationToken);
            }
            File.Move(staging,destination); return id;
        } finally { ArrayPool<byte>.Shared.Return(buffer,true); CryptographicOperations.ZeroMemory(master); CryptographicOperations.ZeroMemory(key); if(File.Exists(staging))File.Delete(staging); }
    }
    public async Task DecryptAsync(Guid id, Stream destination, CancellationToken cancellationToken = default)
    {
        await using var input=new FileStream(Path.Combine(paths.AttachmentsDirectory,id.ToString("N")+".sloa"),FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);
        var header=new byte[Magic.Length+4+16+8]; await input.ReadExactlyAsync(header,cancellationToken);
        if(!header.AsSpan(0,8).SequenceEqual(Magic))throw new InvalidDataException("Unsupported attachment format.");
        var chunkSize=BitConverter.ToInt32(header,8); if(chunkSize<=0||chunkSize>4*1024*1024)throw new InvalidDataException("Invalid attachment chunk size.");
        // Rejects a file stored under another id's name before any decryption is tried.
        var salt=header.AsSpan(12,16).ToArray(); if(!salt.SequenceEqual(id.ToByteArray()))throw new InvalidDataException("Attachment identity mismatch.");
        var prefix=header.AsSpan(28,8).ToArray(); var master=await keys.GetOrCreateAsync(cancellationToken); var key=KeyDerivation.Derive(master,"attachment",32,salt);
        var cipher=ArrayPool<byte>.Shared.Rent(chunkSize); var clear=ArrayPool<byte>.Shared.Rent(chunkSize);
        try {
            using var aes=new AesGcm(key,16); uint expected=0;
            while(true){ var record=new byte[9]; await input.ReadExactlyAsync(record,cancellationToken); var index=BitConverter.ToUInt32(record,0); var length=BitConverter.ToInt32(record,4); var final=record[8]!=0; if(index!=expected++||length<0||length>chunkSize)throw new InvalidDataException("Invalid attachment sequence.");
                if(length>0)await input.ReadExactlyAsync(cipher.AsMemory(0,length),cancellationToken); var tag=new byte[16]; await input.ReadExactlyAsync(tag,cancellationToken); var nonce=Nonce(prefix,index);
                try{aes.Decrypt(nonce,cipher.AsSpan(0,length),tag,clear.AsSpan(0,length),record);}catch(CryptographicException){throw new InvalidDataException("Attachment authentication failed.");}
                // Decryption ends only at an empty final record that sits at the exact end of the
                // stream.
                if(final){if(length==0&&input.Position==input.Length)break;throw new InvalidDataException("Invalid attachment terminator.");}
                // Plaintext is written chunk by chunk after each chunk authenticates, so
                // destination may already hold earlier chunks when a later one fails.
                await destination.WriteAsync(clear.AsMemory(0,length),cancellationToken);
            }
        }catch(EndOfStreamException){throw new InvalidDataException("Attachment is truncated.");}
        finally{ArrayPool<byte>.Shared.Return(cipher,true);ArrayPool<byte>.Shared.Return(clear,true);CryptographicOperations.ZeroMemory(master);CryptographicOperations.ZeroMemory(key);}
    }
    /// <summary>
    /// Stream.Null discards the output, so this only checks the header, the sequence and every tag.
    /// </summary>
    public async Task VerifyAsync(Guid id,CancellationToken cancellationToken=default) => await DecryptAsync(id,Stream.Null,cancellationToken);
    private static async Task WriteChunkAsync(Stream output,AesGcm aes,byte[] prefix,uint index,ReadOnlyMemory<byte> clear,bool final,CancellationToken ct)
    {
        var record=new byte[9]; BitConverter.GetBytes(index).CopyTo(record,0); BitConverter.GetBytes(clear.Length).CopyTo(record,4); record[8]=(byte)(final?1:0);
        var cipher=new byte[clear.Length]; var tag=new byte[16];
        aes.Encrypt(Nonce(prefix,index),clear.Span,cipher,tag,record);
        await output.WriteAsync(record,ct); await output.WriteAsync(cipher,ct); await output.WriteAsync(tag,ct); CryptographicOperations.ZeroMemory(cipher);
    }
    /// <summary>
    /// The 12-byte nonce is the 8-byte file prefix followed by the 4-byte index, so it differs for
    /// each index within a file.
    /// </summary>
    private static byte[] Nonce(byte[] prefix,uint index){var n=new byte[12]; prefix.CopyTo(n,0); BitConverter.GetBytes(index).CopyTo(n,8); return n;}
}
