/*
 * Backs the inspection-data search screen, keeping the date range, OK/NG judgment choice and text
 * filters the view binds to. A search passes the trimmed filters to LogParser.ParseLogs. The real
 * rows go to SearchResults for CSV export, and a copy padded with blank rows goes to
 * DisplayResults for the grid. CSV saving writes SearchResults through CsvExporter to a file the
 * user picks, and the close command hands navigation back to the caller.
 */
using leak_test_project.ViewModels.Core;
using leak_test_project.Models;
using leak_test_project.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace leak_test_project.ViewModels
{
    public class DataViewModel : ObservableObject
    {
        /// <summary>
        /// The default range covers the seven days before the view model was created, ending at
        /// that moment.
        /// </summary>
        private DateTime _startDate = DateTime.Now.AddDays(-7);
        public DateTime StartDate
        {
            get => _startDate;
            set => SetProperty(ref _startDate, value);
        }

        private DateTime _endDate = DateTime.Now;
        public DateTime EndDate
        {
            get => _endDate;
            set => SetProperty(ref _endDate, value);
        }

        /// <summary>
        /// Index into the judgment choices used by ExecuteSearch: 0 means all, 1 OK, 2 NG.
        /// </summary>
        private int _judgmentIndex = 0;
        public int JudgmentIndex
        {
            get => _judgmentIndex;
            set => SetProperty(ref _judgmentIndex, value);
        }

        private string _idFilter = "";
        public string IdFilter
        {
            get => _idFilter;
            set => SetProperty(ref _idFilter, value);
        }

        private string _operatorFilter = "";
        public string OperatorFilter
        {
            get => _operatorFilter;
            set => SetProperty(ref _operatorFilter, value);
        }

        private string _lotNoFilter = "";
        public string LotNoFilter
        {
            get => _lotNoFilter;
            set => SetProperty(ref _lotNoFilter, value);
        }

        private string _modelFilter = "";
        public string ModelFilter
        {
            get => _modelFilter;
            set => SetProperty(ref _modelFilter, value);
        }

        /// <summary>
        /// Holds only the rows the parser returned; this is what CSV export writes.
        /// </summary>
        private List<InspectData> _searchResults = new List<InspectData>();
        public List<InspectData> SearchResults
        {
            get => _searchResults;
            set => SetProperty(ref _searchResults, value);
        }

        /// <summary>
        /// The grid's source: the search results followed by blank rows up to at least 50 entries.
        /// </summary>
        private List<InspectData> _displayResults = new List<InspectData>();
        public List<InspectData> DisplayResults
        {
            get => _displayResults;
            set => SetProperty(ref _displayResults, value);
        }

        /// <summary>
        /// The true number of matches, not counting the blank padding rows.
        /// </summary>
        private int _resultCount = 0;
        public int ResultCount
        {
            get => _resultCount;
            set => SetProperty(ref _resultCount, value);
        }

        public ICommand SearchCommand { get; }
        public ICommand SaveCsvCommand { get; }
        public ICommand CloseCommand { get; }

        private readonly IDialogService _dialogService;

        /// <summary>
        /// Passing no dialog service falls back to DefaultDialogService; navigateHome may be null,
        /// in which case the close command does nothing.
        /// </summary>
        public DataViewModel(Action navigateHome, IDialogService dialogService = null)
        {
            _dialogService = dialogService ?? new DefaultDialogService();
            SearchCommand = new RelayCommand(o => ExecuteSearch());
            SaveCsvCommand = new RelayCommand(o => ExecuteSaveCsv());
            CloseCommand = new RelayCommand(o => navigateHome?.Invoke());

            // 초기에 50줄 여백 채우기
            UpdateDisplayResults(new List<InspectData>());
        }

        /// <summary>
        /// Copies the results into a new list, leaving the caller's list untouched, and pads it
        /// with empty InspectData rows. For example, 12 results gain 38 blanks to make 50, while 80
        /// results are shown as is with no padding.
        /// </summary>
        private void UpdateDisplayResults(List<InspectData> results)
        {
            var list = new List<InspectData>(results);
            while (list.Count < 50)
            {
                list.Add(new InspectData());
            }
            DisplayResults = list;
        }

        private void ExecuteSearch()
        {
            string[] judgments = { "[전체]", "OK", "NG" };
            // An index outside 0 to 2 falls back to the all-judgments choice instead of throwing.
            string judgment = (JudgmentIndex >= 0 && JudgmentIndex < judgments.Length) 
                              ? judgments[JudgmentIndex] : "[전체]";

            var results = LogParser.ParseLogs(
                StartDate,
                EndDate,
                judgment,
                IdFilter?.Trim() ?? "",
                OperatorFilter?.Trim() ?? "",
                LotNoFilter?.Trim() ?? "",
                ModelFilter?.Trim() ?? ""
            );

            SearchResults = results;
            ResultCount = results.Count;
            UpdateDisplayResults(results);

            // The empty grid and the zero count are already shown before the warning appears.
            if (results.Count == 0)
            {
                _dialogService.ShowWarning("해당 조건의 데이터가 없습니다.", "경고");
            }
        }

        private void ExecuteSaveCsv()
        {
            // Checking SearchResults rather than DisplayResults means blank padding rows are never
            // exported.
            if (SearchResults == null || SearchResults.Count == 0)
            {
                _dialogService.ShowWarning("저장할 데이터가 없습니다.", "경고");
                return;
            }

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV 파일 (*.csv)|*.csv",
                FileName = $"InspectData_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            // Cancelling the file dialog ends the save silently.
            if (saveFileDialog.ShowDialog() == true)
            {
                bool success = CsvExporter.ExportToCsv(SearchResults, saveFileDialog.FileName);
                // A failed export shows no message here; only success is reported.
                if (success)
                {
                    _dialogService.ShowMessage("CSV 파일로 저장되었습니다.", "알림");
                }
            }
        }
    }
}
