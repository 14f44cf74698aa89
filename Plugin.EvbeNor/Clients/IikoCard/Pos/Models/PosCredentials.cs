namespace Clients.IikoCard.Pos.Models
{
    /// <summary> Учётные данные POS-сервера iikoCard.</summary>
    public class PosCredentials
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
