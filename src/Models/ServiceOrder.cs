/*
 * Describes a repair order: a snapshot of the customer and device, an intake checklist, payment
 * flags and a status, plus the photos attached to an order. Customer fields are copied onto the
 * order, so later edits to the customer do not change it. Photos point at the order's database Id,
 * and deleting the order removes their rows.
 */
namespace PelraLio.Models;

/// <summary>Os filtros e os seletores de status seguem esta ordem.</summary>
public enum OrderStatus
{
    Aberto,
    EmAndamento,
    Finalizado,
    Cancelado
}

public class ServiceOrder
{
    public int Id { get; set; }
    /// <summary>
    /// Shown to users and unique per order, unlike Id; new values come from GetNextOrderNumberAsync
    /// as the current maximum plus one.
    /// </summary>
    public int OrderNumber { get; set; }
    public DateTime ServiceDate { get; set; } = DateTime.Today;
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerRg { get; set; } = string.Empty;
    public string CustomerDocument { get; set; } = string.Empty;
    public string CustomerAddress { get; set; } = string.Empty;
    public string CustomerAddressNumber { get; set; } = string.Empty;
    public string CustomerCity { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string DeviceBrand { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string Imei { get; set; } = string.Empty;
    public string Imei2 { get; set; } = string.Empty;
    public string ScreenPassword { get; set; } = string.Empty;
    public string UnlockInfo { get; set; } = string.Empty;
    public bool ChkNoPower { get; set; }
    public bool ChkNoCharge { get; set; }
    public bool ChkCrackedGlass { get; set; }
    public bool ChkBurnedDisplay { get; set; }
    public bool ChkSwollenBattery { get; set; }
    public bool ChkNoAudio { get; set; }
    public bool ChkNoBackCover { get; set; }
    public bool ChkNoNetwork { get; set; }
    public bool ChkWifi { get; set; }
    public bool ChkBluetooth { get; set; }
    public bool ChkCamera { get; set; }
    public bool ChkTouch { get; set; }
    public bool ChkSensors { get; set; }
    public bool ChkMicrophone { get; set; }
    public string ProblemReported { get; set; } = string.Empty;
    public string ProblemFound { get; set; } = string.Empty;
    public string ServicePerformed { get; set; } = string.Empty;
    /// <summary>
    /// These are independent flags, so an order can record more than one payment method, or none.
    /// </summary>
    public bool PayCash { get; set; }
    public bool PayCard { get; set; }
    public bool PayPix { get; set; }
    /// <summary>
    /// Stored as entered, unlike Budget.TotalAmount, which is summed from the items.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public string Observations { get; set; } = string.Empty;
    public OrderStatus Status { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Forms part of the public page address "{url}/os/{token}"; UpdateAsync keeps the stored token
    /// when the edited order arrives with a blank one.
    /// </summary>
    public string TrackingToken { get; set; } = string.Empty;
    public string AccessoriesReceived { get; set; } = string.Empty;
    public string PhysicalCondition { get; set; } = string.Empty;
}

public class ServiceOrderPhoto
{
    public int Id { get; set; }
    /// <summary>Id da OS no banco (não o número da OS).</summary>
    public int ServiceOrderId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Recorded in UTC, while the order's CreatedAt uses local time.
    /// </summary>
    public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
    public long FileSizeBytes { get; set; }
}
