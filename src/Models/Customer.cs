/*
 * Defines a customer record and whether it is a person or a company; orders and budgets keep their
 * own copies of the customer's name and contact fields.
 */
namespace PelraLio.Models;

public enum CustomerType
{
    Individual,
    Company
}

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>CPF ("000.000.000-00") ou CNPJ.</summary>
    public string Document { get; set; } = string.Empty;
    public string Rg { get; set; } = string.Empty;
    public CustomerType Type { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string AddressNumber { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string ZipCode { get; set; } = string.Empty;
    /// <summary>
    /// CustomerService's search and count do not filter on this flag, so they also return inactive
    /// customers.
    /// </summary>
    public bool Active { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? UpdatedAt { get; set; }
}
