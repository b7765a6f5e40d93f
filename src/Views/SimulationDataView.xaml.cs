using System.Windows;

namespace ElviLor.Enc.Net;

public partial class SimulationDataView
{
    public SimulationDataView() => InitializeComponent();

    /// <summary>
    /// 끌어다 놓은 파일 경로를 뷰모델의 불러오기 명령에 넘깁니다.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && DataContext is SimulationDataViewModel viewModel)
        {
            viewModel.LoadDroppedFilesCommand.Execute(files);
        }
    }
}
