/*
 * Lists the patients in the local database, filters them by a search box, and shows the exams of
 * the selected patient, opening a viewer for a chosen exam. It can also merge a patient list
 * downloaded from the cloud into the local database. Exams are uploaded as payloads capped by
 * size, and each transfer is then polled; patients whose exams and pictures have all been accepted
 * are deleted locally. The shared state lives in MainWorker's static members (AllPatients,
 * FilteredPatients, SelectedPatient, AllPatientExams, EmptyPatientsCount, UploadInProgress). After
 * each change to that state, the button states are recomputed from the CanEnable predicates.
 * LoadPatientsList must fill AllPatients before the search filter rebuilds FilteredPatients from
 * it.
 */
using Microsoft.EntityFrameworkCore;
using ResonanceCloudBridge.Entities;
using ResonanceCloudBridge.Handlers;
using ResonanceCloudBridge.Objects;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ResonanceCloudBridge.Pages
{
    public partial class PatientsControl : UserControl
    {
        /// <summary>
        /// Raised when the selected patient is set or cleared. When a patient is set, it fires
        /// before that patient's exams are loaded.
        /// </summary>
        public event EventHandler? PatientSelectionChanged;

        private string TransferIdKey { get; set; } = string.Empty;

        /// <summary>
        /// The placeholder is stored as the real text of the box, so the filter and the focus
        /// handlers compare against it to tell it apart from a search.
        /// </summary>
        private readonly string _placeholderText = "Type to search patient...";

        public PatientsControl()
        {
            InitializeComponent();
            // Setting the text here also fires TextChanged. Because the filter treats the
            // placeholder as an empty search, no patient is excluded.
            SearchBox.Text = _placeholderText;
            // The resource is unboxed directly to Color, so it must hold a Color value rather than
            // a brush, or this cast throws.
            SearchBox.Foreground = new SolidColorBrush((Color)Application.Current.Resources["ResoscopeStyleBackgroundBrush"]);
        }
        private void PatientsControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Fills the list first, because the upload-single predicate reads state that this load
            // and the selection set.
            LoadPatientsList();

            UploadSingleButton.IsEnabled = CanEnableUploadSingleButton();
            UploadSingleButton.Opacity = CanEnableUploadSingleButton() ? 1.0 : 0.3;
        }
        private void LoadPatientsList()
        {
            // Kept so the same patient can be selected again after the reload. The match is by
            // Guid because the reload creates new entity instances.
            Patients? oldSelectedPatient = MainWorker.SelectedPatient;

            using (ResonanceContext context = new())
            {
                // Replaces the whole collection, sorted by last name and then by first name.
                MainWorker.AllPatients = new ObservableCollection<Patients>(context.Patients.OrderBy(p => p.Lastname).ThenBy(p => p.Firstname).ToList());
                // Counts patients with no exam rows. This count drives the delete-empty button and
                // the upload-all button.
                MainWorker.EmptyPatientsCount = context.Patients.Where(p => !context.Exams.Any(e => e.PatientId == p.Guid)).Count();
            }

            // Reuses the filter handler with null arguments, so FilteredPatients is rebuilt from
            // the fresh AllPatients using whatever text is in the search box now.
            SearchBox_TextChanged(null, null);

            PatientsListBox.ItemsSource = MainWorker.FilteredPatients;

            // The old selection is restored only if the patient still passes the current filter.
            // Otherwise nothing is selected.
            if (oldSelectedPatient != null && MainWorker.FilteredPatients.Any(p => p.Guid == oldSelectedPatient.Guid))
            {
                PatientsListBox.SelectedItem = MainWorker.FilteredPatients.First(p => p.Guid == oldSelectedPatient.Guid);
            }

            PatientsListBox.Items.Refresh();

            // Each predicate is evaluated twice, once for IsEnabled and once for Opacity; a
            // disabled button is dimmed to 0.3.
            DeleteEmptyPatientsButton.IsEnabled = CanEnableDeleteButton();
            DeleteEmptyPatientsButton.Opacity = CanEnableDeleteButton() ? 1.0 : 0.3;

            UploadAllButton.IsEnabled = CanEnableUploadAllButton();
            UploadAllButton.Opacity = CanEnableUploadAllButton() ? 1.0 : 0.3;
        }
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Only the exact placeholder is cleared, so a search the user typed survives a
            // refocus.
            if (SearchBox.Text == _placeholderText)
            {
                SearchBox.Text = "";
                SearchBox.Foreground = new SolidColorBrush(Colors.Black);
            }
        }
        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input counts as empty and is replaced by the placeholder.
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                SearchBox.Text = _placeholderText;
                SearchBox.Foreground = new SolidColorBrush((Color)Application.Current.Resources["ResoscopeStyleBackgroundBrush"]);
            }
        }
        private void SearchBox_TextChanged(object? sender, TextChangedEventArgs? e)
        {
            // Lowercasing is only needed for the placeholder comparison. The field checks below
            // ignore case on their own.
            string filter = SearchBox.Text.ToLower();

            // FilteredPatients is cleared and refilled in place rather than replaced, so the list
            // bound to it keeps the same source.
            MainWorker.FilteredPatients.Clear();

            // An empty box or the placeholder means no filter, and every patient is shown.
            if (string.IsNullOrEmpty(filter) || filter == _placeholderText.ToLower())
            {
                foreach (Patients p in MainWorker.AllPatients)
                {
                    MainWorker.FilteredPatients.Add(p);
                }
            }
            else
            {
                foreach (Patients p in MainWorker.AllPatients)
                {
                    // A patient matches if any one field contains the text. The null-conditional
                    // chain turns a null field into false. In the birthdate format the "/" is the
                    // current culture's date separator, so the text that matches depends on the
                    // culture.
                    if (p?.StudentId?.ToString()?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) == true ||
                        p?.Firstname?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) == true ||
                        p?.Lastname?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) == true ||
                        p?.HomeroomTeacher?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) == true ||
                        p?.Birthdate?.ToString("dd/MM/yyyy")?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) == true ||
                        p?.Gender?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) == true)
                    {
                        MainWorker.FilteredPatients.Add(p);
                    }
                }
            }

            // The title shows the number of shown patients, for example "Patients [12]". With none
            // shown it is just "Patients".
            GroupBoxTitle.Text = "Patients";

            if (MainWorker.FilteredPatients.Count > 0)
            {
                GroupBoxTitle.Text += " [" + MainWorker.FilteredPatients.Count.ToString() + "]";
            }
        }
        private void SearchBoxResetButton_Click(object sender, RoutedEventArgs e)
        {
            // When the box has focus it is emptied for typing. Otherwise the placeholder returns.
            // Either change fires TextChanged, which shows all patients again.
            if (SearchBox.IsFocused || SearchBox.IsKeyboardFocused)
            {
                SearchBox.Text = "";
                SearchBox.Foreground = new SolidColorBrush(Colors.Black);
            }
            else
            {
                SearchBox.Text = _placeholderText;
                SearchBox.Foreground = new SolidColorBrush((Color)Application.Current.Resources["ResoscopeStyleBackgroundBrush"]);
            }
        }
        private void PatientsListBox_Selected(object sender, RoutedEventArgs e)
        {
            // A null selection, for example after the selected patient has been filtered out,
            // clears the exam panel.
            if (PatientsListBox.SelectedItem is not Patients selectedPatient)
            {
                MainWorker.SelectedPatient = null;
                OnPatientsListBoxSelectionCleared();
            }
            else
            {
                MainWorker.SelectedPatient = selectedPatient;

                PatientSelectionChanged?.Invoke(this, EventArgs.Empty);

                using (ResonanceContext context = new())
                {
                    // Loads the patient's exams newest first, with their pictures, so the viewer
                    // and the upload do not need another query.
                    List<Exams> exams = context.Exams
                        .Where(x => x.PatientId == selectedPatient.Guid)
                        .OrderByDescending(x => x.Timestamp)
                        .Include(x => x.ExamsData)
                        .ToList();

                    MainWorker.AllPatientExams = new ObservableCollection<Exams>(exams);
                    // Attaching the exams to the patient lets GenerateResonanceJsonExam use them
                    // without loading them again, as long as at least one exam has pictures.
                    selectedPatient.Exams = exams;

                    PatientExamsListBox.ItemsSource = MainWorker.AllPatientExams;
                    PatientExamsListBox.Items.Refresh();

                    // The "no exams" text uses Hidden rather than Collapsed, so it keeps its
                    // layout space while invisible.
                    TextBlockNoExams.Visibility = MainWorker.AllPatientExams?.Count > 0 ? Visibility.Hidden : Visibility.Visible;

                    // The title follows the same pattern as the patient list, for example
                    // "Otoscopy exams [3]".
                    ExamListTitle.Text = "Otoscopy exams";
                    if (MainWorker.AllPatientExams?.Count > 0)
                    {
                        ExamListTitle.Text += " [" + MainWorker.AllPatientExams.Count.ToString() + "]";
                    }

                    // Rechecked now that AllPatientExams holds this patient's exams.
                    UploadSingleButton.IsEnabled = CanEnableUploadSingleButton();
                    UploadSingleButton.Opacity = CanEnableUploadSingleButton() ? 1.0 : 0.3;
                }
            }
        }
        private void OnPatientsListBoxSelectionCleared()
        {
            // Setting AllPatientExams to null makes the upload-single predicate false, because a
            // null count does not compare as greater than zero.
            MainWorker.AllPatientExams = null;

            PatientExamsListBox.ItemsSource = null;
            PatientExamsListBox.Items.Refresh();

            TextBlockNoExams.Visibility = Visibility.Visible;

            ExamListTitle.Text = "Otoscopy exams";

            PatientSelectionChanged?.Invoke(this, EventArgs.Empty);

            UploadSingleButton.IsEnabled = CanEnableUploadSingleButton();
            UploadSingleButton.Opacity = CanEnableUploadSingleButton() ? 1.0 : 0.3;
        }
        private void PatientExamsListBox_Selected(object sender, RoutedEventArgs e)
        {
            // Does nothing when no exam is selected or no patient is set.
            if (PatientExamsListBox.SelectedItem is not Exams selectedExam || MainWorker.SelectedPatient is null)
            {
                return;
            }

            // The exams were loaded with their pictures but not their patient, which is the
            // selected one; the viewer's title shows it.
            selectedExam.Patient = MainWorker.SelectedPatient;

            // The viewer is owned by the window that hosts this control. Show opens it without
            // blocking, so several viewers can be open at once.
            OtoscopyViewer viewer = new() { Owner = Window.GetWindow(this) };
            viewer.Init(selectedExam);
            viewer.Show();
        }
        /// <summary>
        /// Splits the patients' exams into payloads and sends them one after another. Each sent
        /// payload is recorded in the local database and starts a transfer poll. After every poll
        /// has ended, the list is reloaded on the UI thread.
        /// </summary>
        private async Task UploadExams(List<Patients> selectedPatients, bool single)
        {
            // A null or empty list means every patient that has at least one exam.
            if (selectedPatients == null || selectedPatients.Count == 0)
            {
                using (ResonanceContext context = new())
                {
                    selectedPatients = context.Patients.Where(p => context.Exams
                                                        .Any(e => e.PatientId == p.Guid)).ToList();
                }
            }

            // 10485760 is 10 × 1024 × 1024, a cap of 10 MiB on the serialized size of each
            // payload.
            List<ResonanceJsonExam> payloads = GenerateResonanceJsonExam(maxSizeInBytes: 10485760, 
                                                                            device: MainWorker.SelectedDevice, 
                                                                            patients: selectedPatients);

            // With no payloads, UploadInProgress is never set and the buttons are left unchanged.
            if (payloads.Count > 0)
            {
                // While this flag is set, the upload predicates return false. It is cleared only
                // in OnUploadTasksCompletion.
                MainWorker.UploadInProgress = true;
                // This is not awaited. The button changes are queued on the UI thread while the
                // upload continues.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UploadSingleButton.IsEnabled = false;
                    UploadSingleButton.Opacity = 0.3;
                    UploadAllButton.IsEnabled = false;
                    UploadAllButton.Opacity = 0.3;
                });

                List<Task> tasks = [];
                bool gotError = false;
                // Counts the payloads tried so far. After a failure, it holds the 1-based index of
                // the payload that failed.
                int attempt = 0;

                // Payloads are sent one at a time, and each request is awaited before the next one
                // starts.
                foreach (ResonanceJsonExam payload in payloads)
                {
                    ++attempt;

                    ResonanceJsonRequest request = new()
                    {
                        RequestType = "transferSubjectData",
                        Guid = Guid.NewGuid().ToString(),
                        ExpectedResponseType = "transferCompleted",
                        InternalOnly = false,
                        Url = $"{MainWorker.CloudUrl}/api/ActionPayloadUpload",
                        Method = "post",
                        Headers =
                        {
                            { "APIAccessKey", "YOUR_API_ACCESS_KEY" },
                            { "OwnerKey", "YOUR_OWNER_KEY" },
                            { "deviceSerialNumber", MainWorker.ResonanceMedicalDeviceSerialNumber },
                            { "integrationIdKey", "YOUR_INTEGRATION_ID_KEY" }
                        },
                        Body = payload
                    };

                    try
                    {
                        HttpResponseMessage response = await ResonanceCloudHandler.RequestAsync(request);
                        // A non-success status throws here, so an HTTP error is handled in the
                        // same way as a network failure.
                        response.EnsureSuccessStatusCode();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to upload patient data to the cloud: {ex.Message}");
                        gotError = true;

                        // Stops sending the remaining payloads. The polls already started for
                        // earlier payloads keep running.
                        break;
                    }

                    // Records the accepted payload locally. A log row keyed by the payload's
                    // transfer id is added, and the id is stamped on its exams and pictures. A
                    // failure here is only written to the console, and polling still starts.
                    try
                    {
                        using ResonanceContext context = new();

                        context.CloudTransferLog.Add(new CloudTransferLog()
                        {
                            TransferIdKey = payload.TransferIdKey,
                            Uploaded = 1
                        });

                        if (payload.ExamsGUID?.Count > 0)
                        {
                            // Loads only the exams whose Guids were put into this payload, so that
                            // each one can carry its transfer id.
                            List<Exams> tempExams = context.Exams.Where(exam => payload.ExamsGUID.Contains(exam.Guid)).ToList();
                            tempExams.ForEach(e => e.TransferIdKey = payload.TransferIdKey);
                            context.Exams.UpdateRange(tempExams);
                        }

                        if (payload.ExamsDataGUID?.Count > 0)
                        {
                            List<ExamsData> tempPictures = context.ExamsData.Where(pic => payload.ExamsDataGUID.Contains(pic.Guid)).ToList();
                            tempPictures.ForEach(p => p.TransferIdKey = payload.TransferIdKey);
                            context.ExamsData.UpdateRange(tempPictures);
                        }

                        await context.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to update local DB after upload: {ex.Message}");
                    }

                    // The poll starts at once and is not awaited. With CancellationToken.None it
                    // runs until it has a decision or has used up its attempts.
                    tasks.Add(PollTransferStateAndCleanAsync(payload.TransferIdKey, CancellationToken.None));
                }

                if (tasks.Count > 0)
                {
                    // Waits for every poll away from the UI thread. The finally block always
                    // queues OnUploadTasksCompletion back on the UI thread, even if a poll threw.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await Task.WhenAll(tasks);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error while waiting for upload tasks: " + ex.Message);
                        }
                        finally
                        {
                            Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                OnUploadTasksCompletion(single);
                            });
                        }
                    });
                }
                else
                {
                    // If the very first payload failed, no poll exists and the completion is
                    // queued directly.
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        OnUploadTasksCompletion(single);
                    });
                }

                if (gotError)
                {
                    // Example: with 3 payloads and a failure on the second, attempt is 2 and the
                    // message reads "2/3".
                    string errorMessage = $"Failed to upload patient data {attempt}/{payloads.Count} to the cloud. ";
                    if (attempt - 1 > 0)
                    {
                        // The note about deletion is added only while a poll for an earlier
                        // payload is still running.
                        if (tasks.Any(t => !t.IsCompleted))
                        {
                            errorMessage += $"Deletion of {attempt - 1} previously successfully uploaded patient data in progress...";
                        }
                    }
                    MessageBox.Show(errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        private async void ButtonUpload_Click(object sender, RoutedEventArgs e)
        {
            // A device is required because every payload carries its serial number.
            if (MainWorker.SelectedDevice == null)
            {
                MessageBox.Show("Please connect a Resonance Medical Device", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (MainWorker.SelectedPatient == null)
            {
                MessageBox.Show("Please select a patient to upload.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // If the selected patient has no exams, the method returns without a message.
                if (MainWorker.AllPatientExams.Count == 0)
                {
                    return;
                }

                // A one-item list holding only the selected patient. Passing true marks the upload
                // as a single-patient upload.
                await UploadExams(new(1) { MainWorker.SelectedPatient }, true);
            }
        }
        private async void ButtonUploadAll_Click(object sender, RoutedEventArgs e)
        {
            if (MainWorker.SelectedDevice == null)
            {
                MessageBox.Show("Please connect a Resonance Medical Device", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // Returns without a message when no patients are loaded or the database holds no
                // exams at all.
                if (MainWorker.AllPatients == null || MainWorker.AllPatients.Count == 0)
                {
                    return;
                }

                using (ResonanceContext context = new())
                {
                    if (!context.Exams.Any())
                    {
                        return;
                    }
                }

                // An empty list makes UploadExams select every patient that has exams.
                await UploadExams([], false);
            }
        }
        private async void ButtonDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            using (ResonanceContext context = new())
            {
                // Removes every patient with no exam rows. The reload then recomputes
                // EmptyPatientsCount and the button states.
                List<Patients> emptyPatients = context.Patients.Where(p => !context.Exams.Any(e => e.PatientId == p.Guid)).ToList();
                context.Patients.RemoveRange(emptyPatients);

                await context.SaveChangesAsync();
            }

            LoadPatientsList();
        }
        private async void ButtonDownloadAll_Click(object sender, RoutedEventArgs e)
        {
            if (MainWorker.SelectedDevice == null)
            {
                MessageBox.Show("Please connect a Resonance Medical Device", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ResonanceJsonRequest request = new()
            {
                RequestType = "querySubjectList",
                Guid = Guid.NewGuid().ToString(),
                ExpectedResponseType = "subjectList",
                InternalOnly = false,
                Url = $"{MainWorker.CloudUrl}/api/ActionGetPatientList",
                Method = "get",
                Timeout = 5000,
                Headers =
                {
                    { "APIAccessKey", "YOUR_API_ACCESS_KEY" },
                    { "OwnerKey", "YOUR_OWNER_KEY" },
                    { "deviceSerialNumber", MainWorker.ResonanceMedicalDeviceSerialNumber },
                    { "integrationIdKey", "YOUR_INTEGRATION_ID_KEY" }
                }
            };

            // Highlights the button while the download runs. Each exit path below sets it back to
            // Transparent.
            object? resource = Application.Current.Resources["ResoscopeStyleBackgroundActiveBrush"];
            DownloadAllButton.Background = new SolidColorBrush((Color)resource);

            ResonanceCloudPatientListResponse? response = null;

            try
            {
                HttpResponseMessage result = await ResonanceCloudHandler.RequestAsync(request);
                result.EnsureSuccessStatusCode();

                // The catch below handles transport errors, non-success statuses and JSON that
                // cannot be read.
                response = await result.Content.ReadFromJsonAsync<ResonanceCloudPatientListResponse>();
            }
            catch (Exception ex)
            {
                MainWorker.Log($"Failed to download patient list from cloud: {ex.Message}");
                MessageBox.Show("Failed to download patient list from cloud.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                DownloadAllButton.Background = Brushes.Transparent;
                return;
            }

            // Every downloaded patient is assigned to the selected device's Guid.
            string deviceGuid = MainWorker.SelectedDevice.Guid.ToString();

            // A null response or a null patient list becomes an empty list and ends the download
            // with an info message.
            List<Patients> incomingPatients = response?.Patients?.Select(p => new Patients
            {
                Guid = p.Guid.ToString(),
                DeviceId = deviceGuid,
                Firstname = p.Firstname,
                Lastname = p.Lastname,
                Birthdate = p.Birthdate,
                StudentId = p.StudentId,
                Gender = p.Gender,
                HomeroomTeacher = p.HomeroomTeacher
            }).ToList() ?? [];

            if (incomingPatients.Count == 0)
            {
                MainWorker.Log("No patients to save.");
                MessageBox.Show("No patients to save.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                DownloadAllButton.Background = Brushes.Transparent;
                return;
            }

            using (ResonanceContext context = new())
            {
                List<string> incomingGuids = [.. incomingPatients.Select(p => p.Guid)];

                // Merges by Guid. Patients already stored are overwritten field by field, and only
                // the unknown ones are inserted.
                List<Patients> existingPatients = [.. context.Patients.Where(p => incomingGuids.Contains(p.Guid))];
                HashSet<string?> existingGuids = [.. existingPatients.Select(p => p.Guid)];

                foreach (Patients existingPatient in existingPatients)
                {
                    // If the cloud list repeats a Guid, the first entry is the one copied into the
                    // stored row.
                    Patients incoming = incomingPatients.First(p => p.Guid == existingPatient.Guid);

                    existingPatient.DeviceId = incoming.DeviceId;
                    existingPatient.Firstname = incoming.Firstname;
                    existingPatient.Lastname = incoming.Lastname;
                    existingPatient.Birthdate = incoming.Birthdate;
                    existingPatient.StudentId = incoming.StudentId;
                    existingPatient.Gender = incoming.Gender;
                    existingPatient.HomeroomTeacher = incoming.HomeroomTeacher;
                }

                List<Patients> newPatients = [.. incomingPatients.Where(p => !existingGuids.Contains(p.Guid))];
                context.Patients.AddRange(newPatients);

                await context.SaveChangesAsync();
            }

            // The reload picks up the new patients and the new empty-patient count.
            LoadPatientsList();
            DownloadAllButton.Background = Brushes.Transparent;
        }
        /// <summary>
        /// Packs patients greedily into payloads whose serialized wrapper stays under
        /// maxSizeInBytes. Patients without any exam that has pictures are skipped. An empty input
        /// gives an empty list.
        /// </summary>
        public static List<ResonanceJsonExam> GenerateResonanceJsonExam(Devices device, List<Patients> patients, int maxSizeInBytes = 10_485_760)
        {
            // Each payload gets its own transfer id, which keys its log row and stamps its exams;
            // a new one is made once a payload has been emitted.
            string transferIdKey = Guid.NewGuid().ToString();
            var payloads = new List<ResonanceJsonExam>();

            // The batch being built for the current transfer id.
            List<Patients> tempPatients = [];

            foreach (var patient in patients)
            {
                // Reloads exams from the database when none are attached or none of them has
                // pictures. Patients that still have no pictured exam are skipped.
                if (patient.Exams == null || !patient.Exams.Any(e => e.ExamsData != null && e.ExamsData.Any()))
                {
                    using (ResonanceContext context = new())
                    {
                        patient.Exams = [.. context.Exams
                            .Where(x => x.PatientId == patient.Guid)
                            .OrderByDescending(x => x.Timestamp)
                            .Include(x => x.ExamsData)];
                    }

                    if (patient.Exams == null || !patient.Exams.Any(e => e.ExamsData != null && e.ExamsData.Any()))
                        continue;
                }

                // The patient is added on trial, and the whole batch is rebuilt and serialized to
                // measure its size.
                tempPatients.Add(patient);

                var payload = BuildPayload(device, tempPatients, transferIdKey);
                ResonanceJsonExam candidateExam = new()
                {
                    DeviceName = device.SerialNumber?.Substring(0, 4) ?? "R15C",
                    DeviceSerialNumber = device.SerialNumber ?? string.Empty,
                    TransferIdKey = transferIdKey,
                    IntegrationIdKey = "YOUR_INTEGRATION_ID_KEY",
                    Payload = JsonSerializer.Serialize(payload),
                    ExamsGUID = payload.Subjects.SelectMany(s => s.Examinations.Select(e => e.ExamGuid)).ToList(),
                    ExamsDataGUID = payload.Subjects.SelectMany(s => s.Attachments.Select(a => a.AttachmentGuid)).ToList()
                };
                string serializedCandidate = JsonSerializer.Serialize(candidateExam);

                // The measured size covers the whole wrapper, including the inner payload, which
                // is embedded as an escaped JSON string. Example with a 10 MiB cap: a batch of A
                // (4 MiB) and B (4 MiB) fits, but adding C (3 MiB) goes over. A and B are emitted,
                // and the batch becomes just C.
                if (Encoding.UTF8.GetByteCount(serializedCandidate) > maxSizeInBytes)
                {
                    tempPatients.RemoveAt(tempPatients.Count - 1);

                    // If the batch was only the new patient, nothing is emitted and the transfer
                    // id is kept. That patient starts the next batch alone, so a patient over the
                    // cap by itself still goes out in a payload of its own.
                    if (tempPatients.Count > 0)
                    {
                        var trimmedPayload = BuildPayload(device, tempPatients, transferIdKey);
                        ResonanceJsonExam trimmedExam = new()
                        {
                            DeviceName = device.SerialNumber?.Substring(0, 4) ?? "R15C",
                            DeviceSerialNumber = device.SerialNumber ?? string.Empty,
                            TransferIdKey = transferIdKey,
                            IntegrationIdKey = "YOUR_INTEGRATION_ID_KEY",
                            Payload = JsonSerializer.Serialize(trimmedPayload),
                            ExamsGUID = trimmedPayload.Subjects.SelectMany(s => s.Examinations.Select(e => e.ExamGuid)).ToList(),
                            ExamsDataGUID = trimmedPayload.Subjects.SelectMany(s => s.Attachments.Select(a => a.AttachmentGuid)).ToList()
                        };
                        payloads.Add(trimmedExam);
                        // A new id is made only after a payload is emitted, so every payload has a
                        // distinct transfer id.
                        transferIdKey = Guid.NewGuid().ToString();
                    }

                    tempPatients = [patient];
                }
            }

            // Emits the last open batch under the current transfer id.
            if (tempPatients.Count > 0)
            {
                var finalPayload = BuildPayload(device, tempPatients, transferIdKey);
                ResonanceJsonExam finalExam = new()
                {
                    DeviceName = device.SerialNumber?.Substring(0, 4) ?? "R15C",
                    DeviceSerialNumber = device.SerialNumber ?? string.Empty,
                    TransferIdKey = transferIdKey,
                    IntegrationIdKey = "YOUR_INTEGRATION_ID_KEY",
                    Payload = JsonSerializer.Serialize(finalPayload),
                    ExamsGUID = finalPayload.Subjects.SelectMany(s => s.Examinations.Select(e => e.ExamGuid)).ToList(),
                    ExamsDataGUID = finalPayload.Subjects.SelectMany(s => s.Attachments.Select(a => a.AttachmentGuid)).ToList()
                };
                payloads.Add(finalExam);
            }

            return payloads;
        }
        /// <summary>
        /// Maps each patient and the patient's exams into the cloud's JSON structure. patient.Exams
        /// and each exam's ExamsData must already be loaded.
        /// </summary>
        private static ResonanceJsonExamPayload BuildPayload(Devices device, List<Patients> patients, string transferId)
        {
            return new ResonanceJsonExamPayload
            {
                TransferIdKey = transferId,
                DeviceSerialNumber = device.SerialNumber ?? string.Empty,
                Subjects = [.. patients.Select(patient => new ResonanceJsonExamSubjects
                {
                    Subject = new ResonanceJsonExamSubject
                    {
                        Guid = patient.Guid,
                        StudentId = patient.StudentId ?? string.Empty,
                        SubjectId = patient.StudentId ?? string.Empty,
                        Firstname = patient.Firstname ?? string.Empty,
                        Lastname = patient.Lastname ?? string.Empty,
                        Birthdate = patient.Birthdate?.ToString("yyyy-MM-dd") ?? "",
                        Gender = patient.Gender ?? "",
                        HomeroomTeacher = patient.HomeroomTeacher ?? ""
                    },
                    Examinations = [.. patient.Exams.Select(exam => new ResonanceJsonExamExamination
                    {
                        Name = "otoscope",
                        Version = 1,
                        Code = 40,
                        ExamGuid = exam.Guid,
                        Date = exam.Timestamp.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                        Time = exam.Timestamp.ToString("HH:mm", CultureInfo.InvariantCulture),
                        Device = new ResonanceJsonExamDevice
                        {
                            SerialNumber = device.SerialNumber ?? ""
                        },
                        ExamData = new ResonanceJsonExamExamData
                        {
                            Right = new ResonanceJsonExamExamDataEar {
                                ItemsId = exam.ExamsData.Where(d => d.IsLeftEar == 0).Select(d => d.Guid).ToList()
                            },
                            Left = new ResonanceJsonExamExamDataEar
                            {
                                ItemsId = exam.ExamsData.Where(d => d.IsLeftEar != 0).Select(d => d.Guid).ToList()
                            }
                        }
                    })],
                    Attachments = [.. patient.Exams.SelectMany(exam => exam.ExamsData.Select((d, index) => new ResonanceJsonExamAttachment
                    {
                        AttachmentGuid = d.Guid,
                        Type = "otoscope_picture",
                        ExamGuid = exam.Guid,
                        OriginalFileFormat = "JPEG",
                        Base64 = true,
                        Base64Size = d.RawData?.Length ?? 0,
                        Size = d.RawData?.Length ?? 0,
                        Data = d.RawData ?? "",
                        Width = 1280,
                        Height = 720
                    }))]
                })]
            };
        }
        /// <summary>
        /// Waits 2 seconds, then asks the cloud up to 3 times, 1 second apart, about the state of
        /// one transfer. A failed transfer loses its log row. An accepted transfer is marked as
        /// succeeded, and then fully transferred patients are deleted locally.
        /// </summary>
        public async Task PollTransferStateAndCleanAsync(string transferIdKey, CancellationToken cancellationToken)
        {
            // A cancelled token makes this delay throw rather than return.
            await Task.Delay(2000, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            int attempt = 0;
            int maxAttempts = 3;
            TimeSpan delay = TimeSpan.FromSeconds(1);

            string integrationIdKey = "YOUR_INTEGRATION_ID_KEY";

            ResonanceJsonRequest transferStateRequest = new()
            {
                RequestType = "queryTransferState",
                Guid = Guid.NewGuid().ToString(),
                ExpectedResponseType = "transferState",
                InternalOnly = false,
                Url = $"{MainWorker.CloudUrl}/api/IntegrationEvent",
                Method = "get"
            };
            transferStateRequest.Headers.Add("APIAccessKey", "YOUR_API_ACCESS_KEY");
            transferStateRequest.Headers.Add("OwnerKey", "YOUR_OWNER_KEY");
            transferStateRequest.Headers.Add("ActionType", "Get");
            transferStateRequest.Headers.Add("DataType", "IntegrationEvent");
            transferStateRequest.Headers.Add("PartitionKey", "");
            transferStateRequest.Headers.Add("RowKey", "");
            // The cloud searches by row key, built from the integration id followed by the
            // transfer id.
            transferStateRequest.Headers.Add("SearchParameters", $"{integrationIdKey}{transferIdKey}");
            transferStateRequest.Headers.Add("SearchType", "Rowkey");

            ResonanceCloudTransferStateResponse[]? match = null;

            // Failed requests and empty results each use up one of the three attempts.
            while (attempt < maxAttempts && !cancellationToken.IsCancellationRequested)
            {
                if (attempt > 0)
                {
                    await Task.Delay(delay, cancellationToken);
                }

                ++attempt;

                try
                {
                    HttpResponseMessage checkResp = await ResonanceCloudHandler.RequestAsync(transferStateRequest);
                    checkResp.EnsureSuccessStatusCode();

                    match = await checkResp.Content.ReadFromJsonAsync<ResonanceCloudTransferStateResponse[]>(cancellationToken);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[{DateTime.Now}] QueryTransferState request failed at attempt {attempt}: {ex.Message}");
                    continue;
                }

                if (match == null || match.Length == 0)
                {
                    Console.WriteLine($"[{DateTime.Now}] QueryTransferState: yet no match to know about at attempt {attempt}.");
                    continue;
                }

                using ResonanceContext context = new();

                // Only the first returned entry is examined.
                if (match.First().SendFail)
                {
                    Console.WriteLine($"Transfer reported as failed at attempt {attempt}.");

                    // The log row is looked up by its key, the transfer id.
                    CloudTransferLog? log = context.CloudTransferLog.Find(transferIdKey);
                    if (log != null)
                    {
                        context.CloudTransferLog.Remove(log);
                        await context.SaveChangesAsync(cancellationToken);
                        Console.WriteLine($"CloudTransferLog {transferIdKey} removed.");
                    }
                    else
                    {
                        Console.WriteLine($"CloudTransferLog {transferIdKey} not found for removal.");
                    }

                    // A reported failure ends polling without deleting any patient.
                    return;
                }

                Console.WriteLine($"Transfer reported as accepted after {attempt} attempts.");

                CloudTransferLog? updateLog = context.Find<CloudTransferLog>(transferIdKey);
                if (updateLog != null)
                {
                    updateLog.Succeeded = 1;
                    updateLog.Uploaded = 1;
                    context.CloudTransferLog.Update(updateLog);
                    await context.SaveChangesAsync(cancellationToken);
                    Console.WriteLine($"CloudTransferLog {transferIdKey} marked as succeeded.");
                }
                else
                {
                    // Without the log row, nothing is deleted.
                    Console.WriteLine($"CloudTransferLog {transferIdKey} not found for update. Consequently failed to delete the patients.");
                    return;
                }

                // A transfer counts as pending while its log row lacks either the Uploaded flag or
                // the Succeeded flag.
                IQueryable<CloudTransferLog>? notUploadedTransferKeys = context.CloudTransferLog.Where(t => t.Uploaded == 0 || t.Succeeded == 0);
                // The query is built lazily. Any and the load below each run it against the
                // current database state. A patient qualifies only if it has exams and none of its
                // exams, nor any picture of those exams, is unstamped or tied to a pending transfer.
                IQueryable<Patients>? toDelete = context.Patients
                    .Where(p => context.Exams.Any(e => e.PatientId == p.Guid) &&
                                !context.Exams.Any(e => e.PatientId == p.Guid && (e.TransferIdKey == null || e.TransferIdKey == "" ||
                                                        notUploadedTransferKeys.Any(t => t.TransferIdKey == e.TransferIdKey) ||
                                                        context.ExamsData.Any(d => d.ExamId == e.Guid && (d.TransferIdKey == null || d.TransferIdKey == "" ||
                                                                                   notUploadedTransferKeys.Any(t => t.TransferIdKey == d.TransferIdKey))))));

                // The query is not limited to this transfer: any patient in the database that
                // meets the rule is removed.
                if (toDelete.Any())
                {
                    // Loaded once before the deletion, after which the query finds none.
                    List<Patients> deletedPatients = [.. toDelete];
                    context.Patients.RemoveRange(deletedPatients);
                    await context.SaveChangesAsync(cancellationToken);
                    Console.WriteLine($"Deleted {deletedPatients.Count} patient(s) linked to transferId {transferIdKey}");
                }
                else
                {
                    Console.WriteLine($"No patients to delete linked to transferId {transferIdKey}");
                }

                // Any decisive answer, accepted or failed, ends polling after its first match.
                return;
            }

            // Reached after three attempts without a usable answer, and the local data is left as
            // it was.
            Console.WriteLine("Polling ended without confirmation.");
        }
        public void OnOtoscopyExamSaved()
        {
            // A patient with no exams before this save is no longer empty, so the empty count
            // drops by one. A null exam list compares as not equal to 0 and skips this step.
            if (MainWorker.AllPatientExams?.Count == 0)
            {
                --MainWorker.EmptyPatientsCount;

                DeleteEmptyPatientsButton.IsEnabled = CanEnableDeleteButton();
                DeleteEmptyPatientsButton.Opacity = CanEnableDeleteButton() ? 1.0 : 0.3;

                UploadAllButton.IsEnabled = CanEnableUploadAllButton();
                UploadAllButton.Opacity = CanEnableUploadAllButton() ? 1.0 : 0.3;
            }

            using (ResonanceContext context = new())
            {
                // Reloads the selected patient's exams newest first, with pictures.
                // SelectedPatient must be set.
                List<Exams> exams = context.Exams
                    .Where(x => x.PatientId == MainWorker.SelectedPatient.Guid)
                        .OrderByDescending(x => x.Timestamp)
                        .Include(x => x.ExamsData)
                    .ToList();

                MainWorker.AllPatientExams = new ObservableCollection<Exams>(exams);

                // Keeps the attached exams current for the next upload.
                MainWorker.SelectedPatient.Exams = exams;

                PatientExamsListBox.ItemsSource = MainWorker.AllPatientExams;
                PatientExamsListBox.Items.Refresh();

                TextBlockNoExams.Visibility = MainWorker.AllPatientExams?.Count > 0 ? Visibility.Hidden : Visibility.Visible;

                ExamListTitle.Text = "Otoscopy exams";
                if (MainWorker.AllPatientExams?.Count > 0)
                {
                    ExamListTitle.Text += " [" + MainWorker.AllPatientExams.Count.ToString() + "]";
                }

                UploadSingleButton.IsEnabled = CanEnableUploadSingleButton();
                UploadSingleButton.Opacity = CanEnableUploadSingleButton() ? 1.0 : 0.3;
            }
        }
        /// <summary>
        /// Runs on the UI thread once an upload's polls have ended. The polls may have deleted
        /// patients, so the list is loaded again.
        /// </summary>
        private void OnUploadTasksCompletion(bool single)
        {
            // Cleared before the reload, because LoadPatientsList checks the upload-all predicate,
            // which reads this flag.
            MainWorker.UploadInProgress = false;

            LoadPatientsList();

            UploadSingleButton.IsEnabled = CanEnableUploadSingleButton();
            UploadSingleButton.Opacity = CanEnableUploadSingleButton() ? 1.0 : 0.3;
        }
        /// <summary>
        /// True while at least one patient has no exams.
        /// </summary>
        public static bool CanEnableDeleteButton() => MainWorker.EmptyPatientsCount > 0;

        /// <summary>
        /// A null exam list gives false, as does any upload still in progress.
        /// </summary>
        public static bool CanEnableUploadSingleButton() => MainWorker.AllPatientExams?.Count > 0 && !MainWorker.UploadInProgress;
        /// <summary>
        /// Counts the patients that have exams. For example, 10 patients with 4 empty gives 6,
        /// which enables the button.
        /// </summary>
        public static bool CanEnableUploadAllButton() => MainWorker.AllPatients.Count - MainWorker.EmptyPatientsCount > 0 && !MainWorker.UploadInProgress;
        /// <summary>
        /// Downloading is blocked only while an upload is in progress.
        /// </summary>
        public static bool CanEnableDownloadAllButton() => !MainWorker.UploadInProgress;
    }
}
