/*
 * Creates the shared DIO board and the screen view models once, then switches the displayed screen
 * by assigning CurrentViewModel, so each screen keeps its state between visits. The PC_ON output
 * is set before HomeViewModel connects its devices. Dispose clears that output and disposes the
 * home view model, which releases its serial links.
 */
using System;
using System.Windows;
using System.Windows.Input;
using leak_test_project.ViewModels.Core;
using leak_test_project.Views;
using leak_test_project.Services;

namespace leak_test_project.ViewModels
{
    public class MainViewModel : ObservableObject, IDisposable
    {
        // 라디오 버튼 화면 교체 전략 적용의 핵심: 화면 캐싱
        public HomeViewModel HomeVM { get; }
        public DataViewModel DataVM { get; }
        public ParametersViewModel ParametersVM { get; }

        private ObservableObject _currentViewModel;
        private readonly IoBoardService _ioService;

        public ObservableObject CurrentViewModel
        {
            get => _currentViewModel;
            set => SetProperty(ref _currentViewModel, value);
        }

        public ICommand NavigateHomeCommand { get; }
        public ICommand NavigateDataCommand { get; }
        public ICommand NavigateParametersCommand { get; }
        public ICommand NavigateCommunicationCommand { get; }
        public ICommand ReadIdTestCommand { get; }
        public ICommand ExitCommand { get; }

        public MainViewModel()
        {
            // 4251 DIO 보드 드라이버 초기화
            var dioBoard = DioBoardFactory.CreateBoard();
            _ioService = new IoBoardService(dioBoard);

            // 프로그램 가동 시 메인 PC 전원 ON (출력 핀 HIGH) 설정
            // Home ViewModel 생성 및 디바이스 연결 전에 호출하여 지그 히터/전원 부팅이 가장 빨리 출발하도록 조정
            _ioService.SetOutput("PC_ON", true);

            HomeVM = new HomeViewModel(dioBoard, dialogService: null);
            // The callback lets the data screen return to the home screen by itself.
            DataVM = new DataViewModel(() => CurrentViewModel = HomeVM);

            ParametersVM = new ParametersViewModel();

            // 초기 화면은 홈 화면
            CurrentViewModel = HomeVM;

            NavigateHomeCommand = new RelayCommand(o => 
                CurrentViewModel = HomeVM);
                
            // Works as a toggle: pressing it while the data screen is shown goes back to home.
            NavigateDataCommand = new RelayCommand(o =>
            {
                if (CurrentViewModel == DataVM)
                    CurrentViewModel = HomeVM;
                else
                    CurrentViewModel = DataVM;
            });
            
            // Opens a modal window owned by the main window, and the command does not return until
            // that window closes.
            NavigateParametersCommand = new RelayCommand(o =>
            {
                var pw = new ParametersWindow();
                pw.Owner = Application.Current.MainWindow;
                pw.ShowDialog();
            });

            NavigateCommunicationCommand = new RelayCommand(o =>
            {
                var cw = new CommunicationWindow();
                cw.Owner = Application.Current.MainWindow;
                cw.ShowDialog();
            });

            // The parameter is converted through ToString, so both the string "0" and the integer
            // 1 work. Anything that is not an integer is ignored.
            ReadIdTestCommand = new RelayCommand(async o =>
            {
                if (int.TryParse(o?.ToString(), out int testIndex))
                {
                    await HomeVM.TestReadIdAsync(testIndex);
                }
            });

            // Dispose runs first, so the output is cleared and the devices are released before the
            // main window closes.
            ExitCommand = new RelayCommand(o =>
            {
                Dispose();
                Application.Current.MainWindow?.Close();
            });
        }

        public void Dispose()
        {
            // 프로그램 종료 시 전원 OFF (출력 핀 LOW) 설정
            _ioService?.SetOutput("PC_ON", false);

            HomeVM?.Dispose();
        }
    }
}
