using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using LorroNo.Launcher.UI;

namespace LorroNo.Launcher.Network;

/// <summary>
/// Le seul chemin HTTP des actions du launcher : POST
/// http://{hote}:{port}/launcher/{accion}, corps JSON, jeton du compte actif.
/// Synchrone : les appelants passent par Task.Run.
/// </summary>
internal static class ControlClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Réponse du serveur ; <see cref="Codigo"/> vaut 0 quand il est injoignable.</summary>
    public sealed record Respuesta(int Codigo, JsonElement Cuerpo)
    {
        public bool Llego => Codigo != 0;
        public bool Bien => Codigo is >= 200 and < 300;

        /// <summary>Le code de refus du serveur ({"message":"..."}).</summary>
        public string Mensaje => Cuerpo.ValueKind == JsonValueKind.Object
            && Cuerpo.TryGetProperty("message", out JsonElement m) ? m.GetString() ?? "" : "";
    }

    /// <summary>Sans jeton donné, celui du compte actif est envoyé.</summary>
    public static Respuesta Pedir(string accion, object datos, string? token = null)
    {
        token ??= LauncherPreferences.CuentaActiva()?.Token;
        using var peticion = new HttpRequestMessage(HttpMethod.Post,
            $"http://{LauncherPreferences.Hote}:{LorroNo.Instancia.Port(8888)}/launcher/{accion}")
        {
            Content = new StringContent(JsonSerializer.Serialize(datos), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(token))
            peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using HttpResponseMessage respuesta = Http.Send(peticion);
            string cuerpo = new StreamReader(respuesta.Content.ReadAsStream()).ReadToEnd();
            JsonElement json = default;
            try
            {
                using var documento = JsonDocument.Parse(cuerpo);
                json = documento.RootElement.Clone();
            }
            catch (JsonException)
            {
            }
            return new Respuesta((int)respuesta.StatusCode, json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new Respuesta(0, default);
        }
    }
}
