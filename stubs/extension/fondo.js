// Extension de muestra para el servicio de stubs/: pide al host nativo su version.
chrome.runtime.sendNativeMessage("com.zensadex.actualizador", { tipo: "ping" }, function (r) {
  console.log("host Zensadex:", r);
});
