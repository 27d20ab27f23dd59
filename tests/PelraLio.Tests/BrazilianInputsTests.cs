using PelraLio.Helpers;

namespace PelraLio.Tests;

public class BrazilianInputsTests
{
    private static readonly Dictionary<string, Func<string?, string>> Masks = new()
    {
        ["phone"] = BrazilianInputs.FormatBrazilPhone,
        ["cpf"] = BrazilianInputs.FormatCpf,
        ["cep"] = BrazilianInputs.FormatCep,
        ["uf"] = BrazilianInputs.NormalizeUf,
        ["imei"] = BrazilianInputs.FormatImeiDigits,
    };

    [Theory]
    [InlineData("phone", null, "")]
    [InlineData("phone", "1", "(1")]
    [InlineData("phone", "119", "(11) 9")]
    [InlineData("phone", "(11) ", "(11")]
    [InlineData("phone", "1134567", "(11) 3456-7")]
    [InlineData("phone", "1134567890", "(11) 3456-7890")]
    [InlineData("phone", "(11) 3456-78901", "(11) 34567-8901")]
    [InlineData("phone", "11987654321 9", "(11) 98765-4321")]
    [InlineData("phone", "+55 11 98765-4321", "(11) 98765-4321")]
    [InlineData("cpf", "1234", "123.4")]
    [InlineData("cpf", "123.456.7", "123.456.7")]
    [InlineData("cpf", "12345678909", "123.456.789-09")]
    [InlineData("cpf", "12.345.678/0001-95", "12345678000195")]
    [InlineData("cep", "01310", "01310")]
    [InlineData("cep", "013101", "01310-1")]
    [InlineData("cep", "01310-100 9", "01310-100")]
    [InlineData("uf", " pe", "PE")]
    [InlineData("uf", "São Paulo", "SA")]
    [InlineData("imei", "35-455611-123456-78", "354556111234567")]
    public void MasksFormatPartialAndCompleteInputAndASecondPassChangesNothing(string mask, string? input, string expected)
    {
        var once = Masks[mask](input);
        Assert.Equal(expected, once);
        Assert.Equal(once, Masks[mask](once));
    }

    [Fact]
    public void CpfNeedsElevenDigitsAndRightCheckDigits()
    {
        Assert.True(BrazilianInputs.IsValidCpf("529.982.247-25"));
        Assert.False(BrazilianInputs.IsValidCpf("529.982.247-24"));
        Assert.False(BrazilianInputs.IsValidCpf("111.111.111-11"));
        Assert.False(BrazilianInputs.IsValidCpf("529.982.247-2"));
    }

    [Fact]
    public void OtherChecksCountDigitsAndAllowBlankOptionals()
    {
        Assert.True(BrazilianInputs.IsValidBrazilPhoneDigits("(11) 3456-7890"));
        Assert.True(BrazilianInputs.IsValidBrazilPhoneDigits("(11) 98765-4321"));
        Assert.False(BrazilianInputs.IsValidBrazilPhoneDigits("(11) 9876"));
        Assert.False(BrazilianInputs.IsValidBrazilPhoneDigits("(01) 98765-4321"));
        Assert.True(BrazilianInputs.IsValidCep("01310-100"));
        Assert.False(BrazilianInputs.IsValidCep("01310-10"));
        Assert.True(BrazilianInputs.IsValidOptionalImei(" "));
        Assert.True(BrazilianInputs.IsValidOptionalImei("354556111234567"));
        Assert.False(BrazilianInputs.IsValidOptionalImei("35455611123456"));
        Assert.True(BrazilianInputs.IsPlausibleOptionalEmail(""));
        Assert.True(BrazilianInputs.IsPlausibleOptionalEmail("ana@loja.com.br"));
        Assert.False(BrazilianInputs.IsPlausibleOptionalEmail("ana@loja"));
        Assert.False(BrazilianInputs.IsPlausibleOptionalEmail("ana silva@loja.com"));
        Assert.False(BrazilianInputs.IsPlausibleOptionalEmail("@loja.com"));
    }
}
