using System.Security.Cryptography;

namespace BeefRation.Core;

public static class PasswordHasher
{
    // AppDatabase stores this count with each new hash; Verify takes the stored count, so a later
    // change here keeps old hashes valid.
    public const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static (byte[] Hash, byte[] Salt) Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return (Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes), salt);
    }

    public static bool Verify(string password, byte[] hash, byte[] salt, int iterations)
    {
        var actual = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, iterations, HashAlgorithmName.SHA256, hash.Length);
        return CryptographicOperations.FixedTimeEquals(actual, hash);
    }
}
