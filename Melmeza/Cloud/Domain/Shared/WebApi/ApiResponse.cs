namespace Melmeza.Cloud.Domain.Shared.WebApi;

/// <summary>Busta delle risposte REST del Cloud: Result "KO" indica un esito negativo.</summary>
public class ApiResponse<T>
{
    public string? Result { get; set; }
    public T? Data { get; set; }
}
