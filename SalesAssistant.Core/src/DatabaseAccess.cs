/*
 * Gates access to a SQLite database by a signed creation proof stored in its header, and writes
 * that proof onto a database. Require lets through databases below schema 5 that carry no proof.
 * Any other database must be at schema 5 and carry a proof signed by the creating device's key,
 * and both the creator's license and the caller's license must validate against the issuer key.
 * Adopt writes such a proof and raises the schema to 5 in one transaction. The host must set both
 * delegate properties before a protected database can be checked or adopted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using Microsoft.Data.Sqlite;
namespace SalesAssistant.Core;
public static class DatabaseAccess
{
    public static Func<OwnerLicense?>? CurrentOwner { get; set; }
    public static Func<string?>? IssuerKey { get; set; }
    public static void Check(string path, OwnerLicense? owner)
    { using var c = DatabaseIdentity.OpenHeader(path); Require(c, owner); }
    public static void Require(SqliteConnection c, OwnerLicense? owner)
    {
        var schema=Database.Version(c); var header=DatabaseIdentity.Read(c);
        // Older schemas pass only while no proof exists; a proof found on an older schema is
        // refused below, because the schema must equal 5.
        if(schema<5)
        {
            if(header?.Proof==null)return;
        }
        try
        {
            var issuer=IssuerKey?.Invoke();
            if(schema!=5 || header?.Proof==null || header.Certificate==null || header.Signature==null || issuer==null || owner==null)
                throw new InvalidDataException();
            // Revalidate both independent license files.
            var purchase=OwnerLicense.Read(owner.Certificate,issuer);
            var creator=OwnerLicense.Read(header.Certificate,issuer);
            if(purchase==null || creator==null)
                throw new InvalidDataException();
            using var creatorKey=RSA.Create();
            creatorKey.FromXmlString(creator.DevicePublicKey);
            // The signature covers the fixed prefix plus the base64 proof text exactly as stored,
            // so it is verified before that text is decoded.
            if(!creatorKey.VerifyData(Encoding.UTF8.GetBytes("SalesAssistant|database-v1|"+header.Proof),
                Convert.FromBase64String(header.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))
                throw new InvalidDataException();
            var proof=JsonSerializer.Deserialize<CreationProof>(Convert.FromBase64String(header.Proof))
                ?? throw new InvalidDataException();
            // The proof must name this database and match the creator license, and the caller's
            // purchase must be the same purchase.
            if(proof.DatabaseId!=header.Id || proof.PurchaseId!=creator.PurchaseId
                || proof.CreatorDeviceHash!=creator.DeviceHash || proof.CreatorRole!=creator.Role
                || purchase.PurchaseId!=proof.PurchaseId)
                throw new InvalidDataException();
            // Access is allowed when the creator or the caller is Primary, or when the caller is
            // the creating device or one of its successors; otherwise control falls through to the
            // denial.
            if(proof.CreatorRole=="Primary" || purchase.Role=="Primary"
                || purchase.DeviceHash==proof.CreatorDeviceHash
                || purchase.PredecessorDeviceHashes.Contains(proof.CreatorDeviceHash))
                return;
        }
        catch(Exception ex) when(ex is FormatException or JsonException or CryptographicException
            or InvalidDataException or ArgumentException or XmlException){}
        // Every caught validation failure, and the ineligible case, ends in this same access
        // denial.
        throw new UnauthorizedAccessException(TextCatalog.Get("This database requires an eligible primary or secondary device. Open advanced database settings to check authorization."));
    }
    /// <summary>
    /// CurrentOwner is invoked only for databases that need an owner, since an old database without
    /// a proof passes with null.
    /// </summary>
    internal static void Require(SqliteConnection c)
        => Require(c,Database.Version(c)<5 && DatabaseIdentity.Read(c)?.Proof==null?null:
            CurrentOwner?.Invoke());
    public static void Adopt(string path,OwnerLicense owner,DeviceIdentity device)
    {
        var current=CurrentOwner?.Invoke();
        // The supplied owner must be the active license and must still validate against the issuer
        // key.
        if(current==null || current.Certificate!=owner.Certificate || OwnerLicense.Read(owner.Certificate,IssuerKey?.Invoke()??"")==null)
            throw new UnauthorizedAccessException("Advanced authorization required.");
        if(device.PublicKey!=owner.DevicePublicKey)
            throw new InvalidDataException(TextCatalog.Get("This device key does not match the advanced authorization. Request a replacement authorization."));
        var db=new Database(path);
        // This first check runs before the backup is made; it is repeated inside the transaction,
        // so a registration made in between is still refused.
        using(var c=db.Open(true)){if(DatabaseIdentity.Read(c)?.Proof!=null)throw new InvalidOperationException("Database is already registered.");}
        DatabaseIdentity.SafetyBackup(path,"before-protection");
        using var connectionRecord=db.Open(false);
        using var tx=connectionRecord.BeginTransaction();
        var header=DatabaseIdentity.Read(connectionRecord,tx);
        if(header?.Proof!=null) throw new InvalidOperationException("Database is already registered.");
        // An existing header id is kept, so the database keeps its identity once protected.
        var id=header?.Id??Guid.NewGuid().ToString("N");
        var proof=Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new CreationProof(id,owner.PurchaseId,owner.DeviceHash,owner.Role)));
        DatabaseIdentity.Write(connectionRecord,tx,new(id,"Working",proof,Convert.ToBase64String(device.Sign("SalesAssistant|database-v1|"+proof)),owner.Certificate));
        Database.Execute(connectionRecord,tx,"PRAGMA user_version=5");
        tx.Commit();
    }
    /// <summary>
    /// Serialized as JSON and then base64; that string is what the creating device signs and what
    /// Require later decodes.
    /// </summary>
    internal sealed record CreationProof(string DatabaseId,string PurchaseId,string CreatorDeviceHash,string CreatorRole);
}
