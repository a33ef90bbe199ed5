# Stand-in for the Worker's tool menu (a separate program of Summit Forge), following the contract of the
# Gestionnaire: its values come from the Worker folder (config.json, VERSION) and, for what only the real PC
# could measure, from hote.json.
param(
    [string]$Racine = (Split-Path -Parent $PSScriptRoot),
    [switch]$EtatJson,
    [int]$Choix = 0,
    [switch]$SansPause,
    [switch]$Oui
)

function Entree($numero, $nom, $description, $groupe, $drapeaux) {
    [ordered]@{ numero = $numero; nom = $nom; description = $description; groupe = $groupe
        rouge = $drapeaux -match 'rouge'; admin = $drapeaux -match 'admin'; arret = $drapeaux -match 'arret'
        disponible = $drapeaux -notmatch 'absent' }
}
$groupes = @(
    @{ cle = 'diagnostic'; titre = 'DIAGNOSTIC'; aide = 'lit sans rien changer' },
    @{ cle = 'connexion'; titre = 'CONNEXION'; aide = 'le lien avec le Dashboard' },
    @{ cle = 'moteurs'; titre = 'MOTEURS ET WORKER'; aide = 'arrêter, relancer' },
    @{ cle = 'entretien'; titre = 'ENTRETIEN'; aide = 'ménage et mises à jour' },
    @{ cle = 'rouge'; titre = 'ZONE ROUGE'; aide = 'irréversible' })
$entrees = @(
    (Entree 1 'Rapport de diagnostic' 'Écrit un rapport dans logs pour le support.' 'diagnostic' ''),
    (Entree 2 'Tester la connexion au Dashboard' 'Interroge le Dashboard configuré.' 'connexion' ''),
    (Entree 3 'Redémarrer les moteurs' 'Coupe puis relance chaque moteur.' 'moteurs' 'arret'),
    (Entree 4 'Réinstaller le service SummitWorker' 'Recrée le service Windows du Worker.' 'moteurs' 'admin arret'),
    (Entree 5 'Nettoyer les journaux' 'Supprime les journaux archivés et les rapports.' 'entretien' ''),
    (Entree 6 'Mettre à jour les pilotes GPU' 'Aucun outil de mise à jour sur ce PC.' 'entretien' 'absent'),
    (Entree 7 'Réinitialiser le Worker' 'Efface la configuration : le Worker devra être associé de nouveau.' 'rouge' 'rouge'))

function Lire($nom) {
    $fichier = Join-Path $Racine $nom
    if (Test-Path -LiteralPath $fichier) { Get-Content -LiteralPath $fichier -Raw -Encoding UTF8 | ConvertFrom-Json }
}
function Demander($question) {
    Write-Host "$($question): " -NoNewline
    [Console]::In.ReadLine()
}
function Confirmer($question) {
    if ((Demander "$question (O/N)") -notmatch '^[oO]') { Write-Host 'Rien n''a été fait.'; exit 2 }
}

if ($EtatJson) {
    try {
        $config = Lire 'config.json'
        $hote = Lire 'hote.json'
        if ($null -eq $hote) { throw 'hote.json absent : l''état de ce PC n''a pas pu être mesuré.' }
        $version = if (Test-Path -LiteralPath (Join-Path $Racine 'VERSION')) { (Get-Content -LiteralPath (Join-Path $Racine 'VERSION') -Raw).Trim() } else { '' }
        $etat = [ordered]@{ ok = $true; erreur = ''; version = $version
            config = [ordered]@{ present = $null -ne $config; nom = $config.nom
                identifiant = "$($config.identifiant)" -replace '^(.{8}).+$', '$1'
                serveur = $config.serveur; associe = -not [string]::IsNullOrEmpty($config.jeton) }
            agent = $hote.agent; lancement = $hote.lancement; moteurs = $hote.moteurs; vram = $hote.vram
            alertes = $hote.alertes; groupes = $groupes; entrees = $entrees }
    }
    catch { $etat = @{ ok = $false; erreur = $_.Exception.Message } }
    $etat | ConvertTo-Json -Depth 6 -Compress
    exit 0
}

if ($Choix -eq 0) {
    foreach ($e in $entrees) { Write-Host ("{0,2}  {1}" -f $e.numero, $e.nom) }
    $Choix = Demander 'Choix'
}
$logs = Join-Path $Racine 'logs'
$code = 0
switch ($Choix) {
    1 {
        New-Item -ItemType Directory -Force -Path $logs | Out-Null
        $rapport = Join-Path $logs ('diagnostic-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.txt')
        $config = Lire 'config.json'
        @("Rapport de diagnostic du $(Get-Date -Format 's')", "Dossier : $Racine", "Nom : $($config.nom)",
            "Serveur : $($config.serveur)", 'Hôte :', (Get-Content -LiteralPath (Join-Path $Racine 'hote.json') -Raw)) |
            Set-Content -LiteralPath $rapport -Encoding UTF8
        Write-Host "Rapport écrit : $rapport"
    }
    2 {
        $serveur = (Lire 'config.json').serveur
        if (-not $serveur) { [Console]::Error.WriteLine('Aucune adresse de Dashboard dans config.json.'); exit 1 }
        Write-Host "GET $($serveur.TrimEnd('/'))/health"
        try {
            $reponse = Invoke-WebRequest -Uri "$($serveur.TrimEnd('/'))/health" -TimeoutSec 6 -SkipHttpErrorCheck -MaximumRedirection 0
            Write-Host "Le Dashboard répond (HTTP $($reponse.StatusCode))."
            if ($reponse.StatusCode -ge 500) { $code = 1 }
        }
        catch { [Console]::Error.WriteLine("Dashboard injoignable : $($_.Exception.Message)"); $code = 1 }
    }
    3 {
        Confirmer 'Les moteurs en cours seront coupés. Continuer ?'
        foreach ($moteur in (Lire 'hote.json').moteurs) { Write-Host "Arrêt puis relance de $($moteur.nom)… fait." }
    }
    4 {
        Confirmer 'Le Worker sera arrêté le temps de recréer son service. Continuer ?'
        Write-Host 'Service SummitWorker recréé (démarrage automatique).'
    }
    5 {
        $fichiers = @(Get-ChildItem -LiteralPath $logs -File -ErrorAction SilentlyContinue | Where-Object { $_.Name -like '*.1' -or $_.Name -like 'diagnostic-*' })
        if ($fichiers.Count -eq 0) { Write-Host 'Rien à nettoyer.' }
        else {
            $fichiers | ForEach-Object { Write-Host "  $($_.Name)" }
            Confirmer "Supprimer ces $($fichiers.Count) fichier(s) ?"
            $fichiers | Remove-Item -Force
            Write-Host "$($fichiers.Count) fichier(s) supprimé(s)."
        }
    }
    7 {
        if (-not $Oui) { Confirmer 'ZONE ROUGE : réinitialiser ce Worker ?' }
        if ((Demander 'Tape REINITIALISER pour confirmer') -cne 'REINITIALISER') { Write-Host 'Confirmation incorrecte : rien n''a été fait.'; exit 2 }
        Remove-Item -LiteralPath (Join-Path $Racine 'config.json') -Force -ErrorAction SilentlyContinue
        Write-Host 'Configuration effacée : associe ce Worker de nouveau depuis le Dashboard.'
    }
    default { [Console]::Error.WriteLine("Entrée $Choix inconnue ou indisponible sur ce Worker."); $code = 1 }
}
if (-not $SansPause) { Demander 'Entrée pour revenir' | Out-Null }
exit $code
