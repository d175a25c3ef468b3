using Bll;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

// The TVs' calls; each request gets its own BllPainel, so an edited Config.json is read again.
var app = WebApplication.Create(args);
app.MapGet("/Painel/GetSenha/{hashTV}", (string hashTV) =>
    Results.Content(JsonConvert.SerializeObject(new BllPainel().GetSenha(hashTV)), "application/json"));
app.MapPost("/Painel/ConfirmaSenha/{hashTV}/{idSenha}", (string hashTV, int idSenha) =>
    new BllPainel().ConfirmaSenha(hashTV, idSenha));
app.MapGet("/Painel/GetLastSenhas/{hashTV}", (string hashTV) =>
    Results.Content(JsonConvert.SerializeObject(new BllPainel().GetLastSenhas(hashTV)), "application/json"));
app.Run();
