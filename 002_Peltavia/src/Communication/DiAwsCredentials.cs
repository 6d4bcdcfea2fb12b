namespace Peltavia.Communication
{
    /// <summary>
    /// STS から取得した一時クレデンシャル。
    /// </summary>
    public class DiAwsCredentials
    {
        public string AccessKeyId { get; set; }

        public string SecretAccessKey { get; set; }

        public string SessionToken { get; set; }

        /// <summary>
        /// 有効期限（1970-01-01 UTC からの秒数）。
        /// </summary>
        public long Expiration { get; set; }
    }
}
