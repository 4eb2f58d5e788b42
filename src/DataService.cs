using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;

namespace MakersApp;

/// <summary>
/// Zentrale Datenhaltung: Einstellungen, Werkstatt und Projekte, jeweils als XML (XmlSerializer)
/// im Ordner "MakersApp" unter ApplicationData. Jedes Projekt liegt in einer eigenen Datei,
/// benannt nach seiner Id, so dass ein Umbenennen keine zweite Datei erzeugt.
/// </summary>
public static class DataService
{
    public static string CurrentVersion => "1.0.0";

    public static AppSettings CurrentSettings { get; private set; } = new();
    public static WorkshopData CurrentWorkshop { get; private set; } = new();
    public static ObservableCollection<ProjectData> Projects { get; } = new();

    /// <summary>The project open in the editor; SaveProject without a project saves this one.</summary>
    public static ProjectData CurrentProject { get; set; }

    /// <summary>True only after the licence server accepted a key in this run (LicenseService).</summary>
    public static bool IsProVersion { get; internal set; }

    public static event EventHandler ProjectsChanged;

    private static readonly object _saveLock = new();

    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "MakersApp");
    private static string SettingsFile => Path.Combine(DataFolder, "settings.xml");
    private static string WorkshopFile => Path.Combine(DataFolder, "workshop.xml");
    private static string ProjectsFolder => Path.Combine(DataFolder, "Projects");

    /// <summary>Loads settings, workshop and every project file. Called once at start.</summary>
    public static void Load()
    {
        CurrentSettings = ReadXml<AppSettings>(SettingsFile) ?? new AppSettings();
        CurrentWorkshop = ReadXml<WorkshopData>(WorkshopFile) ?? new WorkshopData();
        Projects.Clear();
        if (Directory.Exists(ProjectsFolder))
        {
            foreach (var file in Directory.GetFiles(ProjectsFolder, "*.xml"))
            {
                var project = ReadXml<ProjectData>(file);
                if (project != null) Projects.Add(project);
            }
        }
    }

    public static void SaveSettings()
    {
        lock (_saveLock) WriteXml(SettingsFile, CurrentSettings);
    }

    public static void SaveWorkshop()
    {
        lock (_saveLock) WriteXml(WorkshopFile, CurrentWorkshop);
    }

    /// <summary>
    /// Saves a project (the current one when none is given). A sale handed in is added to the
    /// project's sales if it is not there yet; overrideName replaces the project name.
    /// </summary>
    public static void SaveProject(SaleEntry sale = null, ProjectData project = null, string overrideName = null)
    {
        project ??= CurrentProject;
        if (project == null) return;
        if (!string.IsNullOrWhiteSpace(overrideName)) project.ProjectName = overrideName.Trim();
        if (sale != null && !project.Sales.Contains(sale)) project.Sales.Add(sale);
        project.LastUsedAt = DateTime.Now;
        if (!Projects.Contains(project)) Projects.Add(project);
        lock (_saveLock) WriteXml(ProjectFile(project), project);
    }

    /// <summary>Removes the project from the list and its file from storage.</summary>
    public static void DeleteProject(ProjectData project)
    {
        if (project == null) return;
        Projects.Remove(project);
        var file = ProjectFile(project);
        if (File.Exists(file)) File.Delete(file);
        TriggerProjectsChanged();
    }

    public static void TriggerProjectsChanged() => ProjectsChanged?.Invoke(null, EventArgs.Empty);

    private static string ProjectFile(ProjectData project) => Path.Combine(ProjectsFolder, project.Id + ".xml");

    private static T ReadXml<T>(string file) where T : class
    {
        if (!File.Exists(file)) return null;
        try
        {
            using var stream = File.OpenRead(file);
            return new XmlSerializer(typeof(T)).Deserialize(stream) as T;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Datei {file} konnte nicht gelesen werden: {ex.Message}");
            return null;
        }
    }

    private static void WriteXml<T>(string file, T data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + ".tmp";
        using (var stream = File.Create(temp))
        {
            new XmlSerializer(typeof(T)).Serialize(stream, data);
        }
        File.Move(temp, file, true);
    }
}
