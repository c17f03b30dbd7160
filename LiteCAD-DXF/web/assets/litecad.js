// Shows the running version from /app-update.json, and says so when a newer release is out.
function newer(latest, current) {
  var a = latest.split(".").map(Number), b = current.split(".").map(Number);
  for (var i = 0; i < 3; i++) { if (a[i] !== b[i]) { return a[i] > b[i]; } }
  return false;
}
fetch("/app-update.json").then(function (response) { return response.json(); }).then(function (update) {
  var text = "版本 " + update.current;
  if (update.latest && newer(update.latest, update.current)) { text += "。新版本 " + update.latest + " 已发布。"; }
  document.getElementById("version").textContent = text;
});
