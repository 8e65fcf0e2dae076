// Zastepuje gre: rysuje doniczke i mowi, czy strona dziala w launcherze.
const c = document.getElementById("scena").getContext("2d");
c.fillStyle = "#6b4a2b"; c.fillRect(280, 240, 80, 60);
c.fillStyle = "#4caf50"; c.fillRect(316, 160, 8, 80);
document.getElementById("tryb").textContent = window.budboxDesktop
  ? "Launcher " + window.budboxDesktop.version : "Przegladarka";
