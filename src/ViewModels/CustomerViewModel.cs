/*
 * Backs a customer form whose reactive properties hold the fields being edited. LoadFromCustomer
 * fills those fields from an existing Customer and switches the form to edit mode. SaveCommand
 * runs SaveCustomerAsync, which reformats the fields, validates them, builds a Customer and then
 * either updates or adds it through the customer service. ClearCommand and a successful save both
 * reset the form to a blank new-customer state. ErrorMessage and HasError carry every status
 * message, success included, and HasError tells the two apart.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace PelraLio.ViewModels
{
    /// <summary>
    /// ViewModel for customer management operations
    /// </summary>
    public class CustomerViewModel : ViewModelBase
    {
        /// <summary>
        /// May be null when neither the constructor argument nor the application service provider
        /// supplies one; SaveCustomerAsync checks for this before any service call.
        /// </summary>
        private readonly ICustomerService _customerService;
        private readonly ILogger<CustomerViewModel> _logger;

        /// <summary>
        /// Used only while IsEditing is true; BuildCustomer sends 0 for a new customer.
        /// </summary>
        [Reactive] public int Id { get; set; }
        [Reactive] public string Name { get; set; }
        [Reactive] public string Document { get; set; }
        [Reactive] public string Rg { get; set; }
        [Reactive] public CustomerType Type { get; set; }
        [Reactive] public string Phone { get; set; }
        [Reactive] public string Email { get; set; }
        [Reactive] public string Address { get; set; }
        [Reactive] public string AddressNumber { get; set; }
        [Reactive] public string City { get; set; }
        [Reactive] public string State { get; set; }
        [Reactive] public string ZipCode { get; set; }
        [Reactive] public bool Active { get; set; }
        /// <summary>
        /// Holds success texts as well as errors; HasError says which kind it is.
        /// </summary>
        [Reactive] public string ErrorMessage { get; set; }
        [Reactive] public bool HasError { get; set; }
        [Reactive] public bool IsSaving { get; set; }
        /// <summary>
        /// Decides between update and add in SaveCustomerAsync; LoadFromCustomer sets it and
        /// ClearForm clears it.
        /// </summary>
        [Reactive] public bool IsEditing { get; set; }

        // Commands implementados como propriedades ICommand
        public ICommand SaveCommand { get; }
        public ICommand ClearCommand { get; }

        /// <summary>
        /// Initializes a new instance of the CustomerViewModel
        /// </summary>
        public CustomerViewModel(
            ILogger<CustomerViewModel> logger,
            ICustomerService? customerService = null)
        {
            // Inicializa campos obrigatórios para evitar CS8618
            Name = string.Empty;
            Document = string.Empty;
            Rg = string.Empty;
            Phone = string.Empty;
            Email = string.Empty;
            Address = string.Empty;
            AddressNumber = string.Empty;
            City = string.Empty;
            State = string.Empty;
            ZipCode = string.Empty;
            Active = true;
            ErrorMessage = string.Empty;
            
            _logger = logger;
            
            // Resolve service from DI if not provided
            _customerService = customerService ?? App.ServiceProvider?.GetService<ICustomerService>();
            
            // Both commands wrap private methods, so outside code drives the form through these
            // commands and the public methods only.
            SaveCommand = ReactiveCommand.CreateFromTask(SaveCustomerAsync);
            ClearCommand = ReactiveCommand.Create(ClearForm);

            _logger.LogDebug("CustomerViewModel inicializado (serviço disponível: {HasService})", 
                _customerService != null);
        }

        /// <summary>
        /// Loads customer data for editing
        /// </summary>
        public void LoadFromCustomer(Customer customer)
        {
            // A null customer leaves the current form contents and mode untouched.
            if (customer == null)
            {
                _logger.LogWarning("LoadFromCustomer chamado com cliente nulo");
                return;
            }

            _logger.LogDebug("Carregando cliente {Id} - {Name} para edição", customer.Id, customer.Name);

            Id = customer.Id;
            Name = customer.Name;
            Document = customer.Document;
            Rg = customer.Rg;
            Type = customer.Type;
            Phone = customer.Phone;
            Email = customer.Email;
            Address = customer.Address;
            AddressNumber = customer.AddressNumber;
            City = customer.City;
            State = customer.State;
            ZipCode = customer.ZipCode;
            Active = customer.Active;
            // Makes the next save update this Id instead of adding a new customer.
            IsEditing = true;

            // Stored values go through the same formatters the save path uses. The document goes
            // through DisplayDocumentFromStored instead of FormatCpf, so longer stored numbers are
            // not forced through the CPF formatter.
            Phone = BrazilianInputs.FormatBrazilPhone(Phone);
            ZipCode = BrazilianInputs.FormatCep(ZipCode);
            State = BrazilianInputs.NormalizeUf(State);
            Document = DisplayDocumentFromStored(Document);

            // Drops any status left from an earlier save, so the loaded record starts without a
            // message.
            ClearStatus();
        }

        /// <summary>
        /// Async save operation that persists customer changes
        /// </summary>
        private async System.Threading.Tasks.Task SaveCustomerAsync()
        {
            try
            {
                // IsSaving is reset in the finally block, which runs only after the post-save
                // delay below, so on success it stays true for about three more seconds.
                IsSaving = true;
                ClearStatus();

                // Formatting runs before validation, so the checks below see the formatted values,
                // and the form shows them even when validation fails.
                Phone = BrazilianInputs.FormatBrazilPhone(Phone);
                ZipCode = BrazilianInputs.FormatCep(ZipCode);
                State = BrazilianInputs.NormalizeUf(State);
                Document = BrazilianInputs.FormatCpf(Document);

                // Basic validation
                if (!ValidateRequiredFields(out var validationMessage))
                {
                    _logger.LogWarning("Validação falhou ao salvar cliente: {Message}", validationMessage);
                    SetStatus(validationMessage, isError: true);
                    return;
                }

                // Built before the service check, so validation errors are still reported when no
                // service is available.
                var customer = BuildCustomer();

                if (_customerService == null)
                {
                    _logger.LogWarning("CustomerService indisponível; alteração não persistida");
                    SetStatus("Serviço indisponível. Tente novamente.", isError: true);
                    return;
                }

                if (IsEditing)
                {
                    _logger.LogInformation("Atualizando cliente {Id} - {Name}", customer.Id, customer.Name);
                    var ok = await _customerService.UpdateCustomerAsync(customer);
                    // ok decides both the message text and whether it is flagged as an error.
                    SetStatus(ok ? "Cliente atualizado com sucesso!" : "Falha ao atualizar cliente.", !ok);
                    // A failed update keeps the form and its edit mode, so the changes are not lost.
                    if (!ok) return;
                }
                else
                {
                    _logger.LogInformation("Cadastrando novo cliente {Name}", customer.Name);
                    var newId = await _customerService.AddCustomerAsync(customer);
                    _logger.LogInformation("Cliente criado com ID {Id}", newId);
                    SetStatus("Cliente cadastrado com sucesso!", isError: false);
                }

                // ClearForm leaves ErrorMessage and HasError alone, so the success message set
                // above stays visible until the delayed clear removes it.
                ClearForm();
                // The command's task does not finish until this delay ends.
                await ClearStatusAfterDelayAsync();
            }
            catch (Exception ex)
            {
                // Any exception from formatting, building or the service lands here. The form is
                // not cleared, so the user's input is kept for another try.
                _logger.LogError(ex, "Erro ao salvar cliente {Name}", Name);
                SetStatus($"Erro ao salvar cliente: {ex.Message}", isError: true);
            }
            finally
            {
                IsSaving = false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure decides the message; on success the
        /// message is empty. Name and phone are required, while the other fields are checked only
        /// as shown below.
        /// </summary>
        private bool ValidateRequiredFields(out string message)
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                message = "Nome do cliente é obrigatório.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Phone))
            {
                message = "Telefone é obrigatório.";
                return false;
            }

            // Phone was already reformatted in SaveCustomerAsync, so this checks the digits of
            // that formatted result.
            if (!BrazilianInputs.IsValidBrazilPhoneDigits(Phone))
            {
                message = "Telefone inválido. Use DDD + número (10 ou 11 dígitos).";
                return false;
            }

            // The document is optional and is checked only when something was entered. The same
            // applies to ZipCode below.
            // Only a person's document is a CPF; a company's CNPJ is not checked.
            if (Type == CustomerType.Individual && !string.IsNullOrWhiteSpace(Document) && !BrazilianInputs.IsValidCpf(Document))
            {
                message = "CPF inválido.";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(ZipCode) && !BrazilianInputs.IsValidCep(ZipCode))
            {
                message = "CEP inválido. Informe 8 dígitos.";
                return false;
            }

            // Email goes to the helper even when blank, so that helper decides whether an empty
            // value passes.
            if (!BrazilianInputs.IsPlausibleOptionalEmail(Email))
            {
                message = "E-mail inválido.";
                return false;
            }

            // A blank State passes. Otherwise the normalized value must be exactly two letters, so
            // a three-character value, or a two-character one such as P3, is rejected.
            if (!string.IsNullOrWhiteSpace(State))
            {
                var uf = BrazilianInputs.NormalizeUf(State);
                if (uf.Length != 2 || !uf.All(char.IsLetter))
                {
                    message = "UF inválida (use 2 letras, ex.: PE).";
                    return false;
                }
            }

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Each OnLeave method reformats one field in place with the same helper the save path
        /// applies, so a single field can be formatted before saving.
        /// </summary>
        public void ApplyPhoneMaskOnLeave() => Phone = BrazilianInputs.FormatBrazilPhone(Phone);

        public void ApplyCepMaskOnLeave() => ZipCode = BrazilianInputs.FormatCep(ZipCode);

        public void ApplyUfMaskOnLeave() => State = BrazilianInputs.NormalizeUf(State);

        public void ApplyCpfMaskOnLeave() => Document = BrazilianInputs.FormatCpf(Document);

        /// <summary>
        /// Snapshot of the form for the service. Text fields are trimmed, a new customer gets Id 0
        /// and a null UpdatedAt, and the document goes through FormatCpf whatever the customer
        /// Type.
        /// </summary>
        private Customer BuildCustomer()
        {
            return new Customer
            {
                Id = IsEditing ? Id : 0,
                Name = Name.Trim(),
                Document = BrazilianInputs.FormatCpf(Document).Trim(),
                Rg = Rg.Trim(),
                Type = Type,
                Phone = Phone.Trim(),
                Email = Email.Trim(),
                Address = Address.Trim(),
                AddressNumber = AddressNumber.Trim(),
                City = City.Trim(),
                State = BrazilianInputs.NormalizeUf(State).Trim(),
                ZipCode = BrazilianInputs.FormatCep(ZipCode).Trim(),
                Active = Active,
                CreatedAt = IsEditing ? DateTime.Now : DateTime.Now,
                UpdatedAt = IsEditing ? DateTime.Now : null
            };
        }

        /// <summary>
        /// Returns the form to new-customer mode with the constructor's defaults plus Type
        /// Individual; the status fields are left for the caller to manage.
        /// </summary>
        private void ClearForm()
        {
            _logger.LogDebug("Limpando formulário de cliente");
            Id = 0;
            Name = string.Empty;
            Document = string.Empty;
            Rg = string.Empty;
            Type = CustomerType.Individual;
            Phone = string.Empty;
            Email = string.Empty;
            Address = string.Empty;
            AddressNumber = string.Empty;
            City = string.Empty;
            State = string.Empty;
            ZipCode = string.Empty;
            Active = true;
            IsEditing = false;
        }

        /// <summary>
        /// Used for both outcomes; with isError false the message is shown as a success.
        /// </summary>
        private void SetStatus(string message, bool isError)
        {
            ErrorMessage = message;
            HasError = isError;
        }

        private void ClearStatus()
        {
            ErrorMessage = string.Empty;
            HasError = false;
        }

        /// <summary>
        /// Waits 3000 ms and then clears the status. Errors are only logged, so they never reach
        /// the catch block in SaveCustomerAsync.
        /// </summary>
        private async System.Threading.Tasks.Task ClearStatusAfterDelayAsync()
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(3000);
                ClearStatus();
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Erro ao limpar status após delay");
            }
        }

        /// <summary>
        /// Turns a stored document into display text by its digit count. No digits gives an empty
        /// string, and up to 11 digits goes through FormatCpf with the original stored text. More
        /// than 11 returns the bare digits, so a 14-digit stored value comes back as those 14
        /// digits unformatted. The null-forgiving operator is reached only when at least one digit
        /// was found.
        /// </summary>
        private static string DisplayDocumentFromStored(string? stored)
        {
            var digits = BrazilianInputs.DigitsOnly(stored);
            return digits.Length switch
            {
                0 => string.Empty,
                <= 11 => BrazilianInputs.FormatCpf(stored!),
                _ => digits
            };
        }
    }
}
