/*
 * Exception for an expired login session, carrying a fixed message that asks the user to log in
 * again.
 */
namespace SysaRio
{
    // Lỗi nghiệp vụ Invalid_Session là phiên hết hạn, không phải lỗi dữ liệu. Tách
    // riêng để hoãn kiểm tra đăng nhập trong lúc đang gửi.
    public class SessionExpiredException : ApiException
    {
        public SessionExpiredException()
            : base(ApiClient.SessionExpiredMessage)
        {
        }
    }
}
