using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SecureEdge.Model
{
    /// <summary>
    /// A WireGuard key pair: an X25519 private key and its public key, both base64.
    /// </summary>
    public class Keypair
    {
        public string Private { get; }
        public string Public { get; }

        private Keypair(string privateKey, string publicKey)
        {
            Private = privateKey;
            Public = publicKey;
        }

        public static Keypair Generate()
        {
            var privateKey = new X25519PrivateKeyParameters(new SecureRandom());
            return new Keypair(Convert.ToBase64String(privateKey.GetEncoded()),
                Convert.ToBase64String(privateKey.GeneratePublicKey().GetEncoded()));
        }
    }
}
