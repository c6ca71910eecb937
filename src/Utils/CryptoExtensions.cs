/*
 * Provides string hashing and encoding helpers that return ErrorOr results, plus random token and
 * password generators backed by RandomNumberGenerator. The hash methods share one pattern: empty
 * input gives the shared validation error, the string is UTF-8 encoded, hashed and written out by
 * ToHexLowerString, and any exception becomes an error value instead of being thrown. Base64url
 * encoding and decoding go through private helpers that swap the URL-safe characters and strip or
 * restore padding. The generators pick characters through GetInt32 so every choice is uniform.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using RALDAZA;
using ErrorOr;
using RALDAZA.Core;

namespace RALDAZA.Utils
{
    public static class CryptoExtensions
    {
        // Error IDs
        private static readonly ErrorOr.Error EmptyInputError =
            ErrorOr.Error.Validation("General.Validation", "Chuỗi đầu vào không được để trống.", null);

        private static readonly ErrorOr.Error InvalidBase64Error =
            ErrorOr.Error.Validation("General.Validation", "Chuỗi không đúng định dạng Base64.", null);

        // =========================
        // SECURE TOKEN (url-safe)
        // =========================
        public static string GenerateSecureToken(int byteLength = 32)
        {
            // 32 bytes => ~43 ký tự base64url
            byte[] bytes = new byte[byteLength];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);

            // 32 bytes encode to 44 base64 characters ending in one "=", which is trimmed to give
            // 43. A byteLength of 0 gives an empty string, and a negative value throws when the
            // array is allocated.
            return EncodeBase64Url(bytes);
        }

        // =========================
        // SECURE PASSWORD
        // =========================
        public static string GenerateSecurePassword(int length = 10)
        {
            // Lengths below 8 are raised to 8 so the four guaranteed character classes always fit
            // in the first four slots filled below.
            if (length < 8) length = 8;

            // Strong bộ ký tự
            const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ"; // bỏ I,O
            const string lower = "abcdefghijkmnpqrstuvwxyz"; // bỏ l,o
            const string digits = "23456789";               // bỏ 0,1
            const string special = "@#$%&*!";

            // The combined set has 63 characters: 24 upper, 24 lower, 8 digits and 7 special.
            string all = upper + lower + digits + special;

            using var rng = RandomNumberGenerator.Create();
            var chars = new char[length];

            // Đảm bảo đủ nhóm ký tự
            chars[0] = upper[GetInt32(rng, upper.Length)];
            chars[1] = lower[GetInt32(rng, lower.Length)];
            chars[2] = digits[GetInt32(rng, digits.Length)];
            chars[3] = special[GetInt32(rng, special.Length)];

            // Slots after the first four draw from the full set, so any class may appear more than
            // once.
            for (int i = 4; i < length; i++)
                chars[i] = all[GetInt32(rng, all.Length)];

            // Shuffle (Fisher–Yates) bằng hoán đổi chỉ số
            var idx = new int[length];
            for (int i = 0; i < length; i++) idx[i] = i;

            // Each step swaps index i with a uniformly chosen j in [0, i], giving an unbiased
            // permutation so the guaranteed characters do not stay in the first four positions.
            for (int i = length - 1; i > 0; i--)
            {
                int j = GetInt32(rng, i + 1);
                (idx[i], idx[j]) = (idx[j], idx[i]);
            }

            // Reorder: mỗi vị trí lấy char theo chỉ số đã shuffle
            var output = new char[length];
            for (int i = 0; i < length; i++)
                output[i] = chars[idx[i]];

            return new string(output);
        }

        // =========================
        // MD5 (Hex lower)
        // =========================
        public static ErrorOr<string> ToMd5(this string input)
        {
            // The result is the 16-byte digest as 32 lowercase hex characters.
            if (Common.IsEmpty(input))
                return EmptyInputError;

            try
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                using var md5 = MD5.Create();
                var hash = md5.ComputeHash(bytes);
                return ToHexLowerString(hash);
            }
            catch (Exception ex)
            {
                return ex.ToError();
            }
        }

        // =========================
        // SHA-256 (Hex lower)
        // =========================
        public static ErrorOr<string> ToSha256(this string input)
        {
            // The result is the 32-byte digest as 64 lowercase hex characters.
            if (Common.IsEmpty(input))
                return EmptyInputError;

            try
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(bytes);
                return ToHexLowerString(hash);
            }
            catch (Exception ex)
            {
                return ex.ToError();
            }
        }

        // =========================
        // HMAC-SHA256 (Hex lower)
        // =========================
        public static ErrorOr<string> ToHmacSha256(this string input, string secretKey)
        {
            // An empty message and an empty key both give the same EmptyInputError.
            if (Common.IsEmpty(input) || Common.IsEmpty(secretKey))
                return EmptyInputError;

            try
            {
                var key = Encoding.UTF8.GetBytes(secretKey);
                var data = Encoding.UTF8.GetBytes(input);

                using var hmac = new HMACSHA256(key);
                var hash = hmac.ComputeHash(data);
                return ToHexLowerString(hash);
            }
            catch (Exception ex)
            {
                return ex.ToError();
            }
        }

        // =========================
        // BASE64 URL SAFE (chỉ Encode)
        // =========================
        public static ErrorOr<string> ToBase64Url(this string input)
        {
            // The text is UTF-8 encoded before base64url encoding, and FromBase64Url reverses both
            // steps.
            if (Common.IsEmpty(input))
                return EmptyInputError;

            try
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                return EncodeBase64Url(bytes);
            }
            catch (Exception ex)
            {
                return ex.ToError();
            }
        }

        // =========================
        // BASE64 URL SAFE DECODE
        // =========================
        public static ErrorOr<string> FromBase64Url(this string input)
        {
            if (Common.IsEmpty(input))
                return EmptyInputError;

            try
            {
                var bytes = DecodeBase64Url(input);
                // Bytes that are not valid UTF-8 become the decoder's replacement character
                // instead of raising an error.
                return Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException)
            {
                return InvalidBase64Error;
            }
            catch (Exception ex)
            {
                return ex.ToError();
            }
        }

        // =========================
        // Helpers
        // =========================
        private static string EncodeBase64Url(byte[] bytes)
        {
            // base64url: '+' -> '-', '/' -> '_', remove '='
            var s = Convert.ToBase64String(bytes);
            return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] DecodeBase64Url(string input)
        {
            // Padding is restored from the length: a remainder of 2 needs "==" and 3 needs "=", so
            // "YQ" becomes "YQ==" and decodes to "a". A remainder of 1 is never valid base64, so
            // FromBase64String throws FormatException, which FromBase64Url maps to
            // InvalidBase64Error.
            var s = input.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        private static string ToHexLowerString(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Returns a uniform int in [0, toExclusive) by rejection sampling.
        /// </summary>
        private static int GetInt32(RandomNumberGenerator rng, int toExclusive)
        {
            if (toExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(toExclusive));

            // avoid modulo bias
            int max = int.MaxValue - (int.MaxValue % toExclusive);

            // max is the largest multiple of toExclusive not above int.MaxValue. For 63,
            // int.MaxValue % 63 is 1, so max is 2147483646, and a draw equal to it is retried,
            // which leaves every remainder equally likely.
            byte[] buf = new byte[4];
            uint x;

            do
            {
                rng.GetBytes(buf);
                // Masking the top bit keeps x within 0..int.MaxValue, so the comparison with max
                // and the final cast to int stay in range.
                x = BitConverter.ToUInt32(buf, 0) & 0x7FFFFFFF; // positive
            }
            while (x >= max);

            return (int)(x % (uint)toExclusive);
        }
    }
}
