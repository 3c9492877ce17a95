namespace LandeRen.Foundation.Crypto.JWT
{
    /// <summary>
    /// The error codes of a JWTException.
    /// </summary>
    public enum JWTHRESULT
    {
        DERIVATION_ERROR,
        ENCRYPTION_ERROR,
        EXPIRED_JWT_EXCEPTION,
        JWT_FORMAT_INVALID,
        JWT_INVALID_CLAIM,
        JWT_VALIDATION_ERROR,
        NOT_SUPPORTED
    }
}
