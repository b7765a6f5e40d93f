/*
 * Loads one page of items at a time from an IDataProvider into an AsyncObservableCollection, which
 * is exposed through a ListCollectionView. Load and the change hooks for PageOffset, PageSize and
 * CurrentPage each build a new PageRequest from the last applied one. They pass it to LoadPages
 * with a fresh token from ResetCancellation, which cancels the previous token. A version counter
 * lets only the newest call apply its results and clear the loading state. Items are replaced
 * under SyncRoot with notifications held back, so the view sees a single Reset.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElviLor.Enc.Net.UI.Models;

public partial class CollectionLoader<TItem> : ObservableObject, IPaginationSource, IDisposable where TItem : class
{
    private readonly object _cancellationGate = new();

    /// <summary>
    /// This is also the initial request Length, so the first request asks for 100 items at page 0,
    /// offset 0.
    /// </summary>
    [ObservableProperty] private int _pageSize = 100;
    private event Action<bool>? LoadingChanged;

    private TItem? Source { get; }
    private AsyncObservableCollection<TItem> Items { get; }
    private IDataProvider<TItem> DataProvider { get; }

    [ObservableProperty] private ICollectionView _collection;
    [ObservableProperty] private int _maxPageNumber;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _dataCount;
    [ObservableProperty] private int _pageOffset;
    [ObservableProperty] private int _currentPage;
    [ObservableProperty] private int _pageCount;
    [ObservableProperty] private bool _isDataLoading;

    /// <summary>
    /// The last request whose data was applied; every Update call derives the next request from it,
    /// and the skip check in LoadPages compares against it.
    /// </summary>
    private PageRequest<TItem> _request;
    /// <summary>
    /// 진행 중인 로드의 세대 카운터. LoadPages 호출마다 증가시켜, page/pageSize/offset
    /// 변경으로 여러 LoadPages가 동시에 돌아도 가장 최근 호출만 결과를 반영하고 나머지는 무시한다.
    /// </summary>
    private int _loadVersion;

    private CancellationTokenSource cancellation = new();

    /// <summary>
    /// The criteria of the last applied filter, or empty; only the skip check in LoadPages reads
    /// it.
    /// </summary>
    private string lastCriteria = string.Empty;
    private bool disposedValue;

    public CollectionLoader(TItem source, AsyncObservableCollection<TItem> items, IDataProvider<TItem> dataProvider)
    {
        this.Source = source;
        this.Collection = new ListCollectionView(items);
        this.Items = items;
        this.DataProvider = dataProvider;
        this._request = new PageRequest<TItem>(0, 0, this._pageSize, this.Source, Filter: null);
    }

    public Task Load(CancellationToken token = default) => this.Load(null, token);

    private CancellationToken ResetCancellation()
    {
        lock (_cancellationGate)
        {
            // After Dispose, an already-canceled token is handed back, so any later load discards
            // its result instead of touching a disposed source.
            if (disposedValue)
                return new CancellationToken(canceled: true);

            // Cancelling signals the previous load, directly or through a linked token, before its
            // source is replaced.
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { /* 이미 폐기됨 */ }
            cancellation.Dispose();
            cancellation = new CancellationTokenSource();
            return cancellation.Token;
        }
    }

    /// <summary>
    /// Skip example: criteria "abc" was applied at page 0, offset 0, length 100; an identical
    /// request returns at once without touching IsDataLoading.
    /// </summary>
    public async Task LoadPages(PageRequest<TItem> request, CancellationToken token = default)
    {
        // 같은 조건을 유지한 채 다시 로드를 요청했다면 스킵한다. 기존 내용으로 충분하다.
        if (request.Filter is ICriteriaFilter current
            && !string.IsNullOrEmpty(current.Criteria)
            && current.Criteria == lastCriteria
            && request.Page == this._request.Page
            && request.Offset == this._request.Offset
            && request.Length == this._request.Length)
            return;

        // 방어 코드: 오프셋과 길이가 모두 0이면 로드하지 않는다.
        if (request.Offset == 0 && request.Length == 0)
            return;

        // 이 호출의 세대를 기록한다. 그 사이 더 최근의 LoadPages 호출이 들어오면
        // 뒤늦게 끝나는 이전 호출의 결과를(완료 이벤트도) 무시한다.
        var version = Interlocked.Increment(ref _loadVersion);
        try
        {
            this.IsDataLoading = true;
            this.LoadingChanged?.Invoke(true);
            // Count runs synchronously before the first await. PageCount is a ceiling division by
            // PageSize: 250 items at 100 per page gives (250 + 99) / 100 = 3, and a PageSize of 0
            // yields 0 instead of dividing by zero.
            this.TotalCount = this.DataProvider.Count(request);
            this.PageCount = this.PageSize > 0 ? (this.TotalCount + this.PageSize - 1) / this.PageSize : 0;
            // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is
            // why Items is filled under SyncRoot below.
            var datas = await this.DataProvider.Query(request, token).ConfigureAwait(false);
            // 더 최신 요청이 있거나 취소됐다면 기존 데이터를 유지하고 돌아간다.
            if (token.IsCancellationRequested || version != Volatile.Read(ref _loadVersion)) return;

            // This is the same lock the collection registered with BindingOperations, so bound
            // views don't read while the page is being swapped.
            lock (this.Items.SyncRoot)
            {
                // 락을 잡는 사이 더 최근의 LoadPages가 시작됐으면 그쪽에 맡기고 종료한다.
                if (version != Volatile.Read(ref _loadVersion)) return;
                // Clear and the adds raise no events, and clearing the flag afterwards sends one
                // Reset. A cancellation mid-loop keeps the items added so far.
                this.Items.SupressNotification = true;
                this.Items.Clear();
                foreach (var data in datas.Data)
                {
                    if (token.IsCancellationRequested) break;
                    this.Items.Add(data);
                }
                this.Items.SupressNotification = false;
                this.DataCount = this.Items.Count;
                // These are recorded only after data is applied, so skipped or superseded calls
                // leave the previous request and criteria in place.
                this._request = request;
                lastCriteria = (request.Filter as ICriteriaFilter)?.Criteria ?? string.Empty;
            }
        }
        finally
        {
            // 최신 호출만 완료 상태와 이벤트를 되돌린다. 뒤늦게 끝나는 이전 호출이
            // IsDataLoading을 false로 덮어써 새 호출이 계속 돌고 있어도 로딩 UI가
            // 사라지는 것을 막는다.
            if (version == Volatile.Read(ref _loadVersion))
            {
                this.IsDataLoading = false;
                this.LoadingChanged?.Invoke(false);
            }
        }
    }

    public async Task Load(IDataFilter<TItem>? filter, CancellationToken token = default)
    {
        // Dropping the filter also forgets the criteria, so a later load with those same criteria
        // isn't skipped.
        if (filter is null)
            lastCriteria = string.Empty;
        var request = _request.UpdateFilter(filter);
        // The linked token cancels when either the caller's token or a newer ResetCancellation
        // fires; the using statement disposes it once the load ends.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, ResetCancellation());
        await LoadPages(request, linked.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Generated hook that runs when PageOffset changes. As an async void method it must catch
    /// everything itself: cancellation by a newer load is expected, and other failures are traced.
    /// </summary>
    async partial void OnPageOffsetChanged(int value)
    {
        try
        {
            var request = _request.UpdateOffset(value);
            await LoadPages(request, ResetCancellation()).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* 취소된 요청은 정상 */ }
        catch (Exception ex) { Trace.TraceError($"[CollectionLoader] 오프셋 로드 실패: {ex}"); }
    }

    async partial void OnPageSizeChanged(int value)
    {
        try
        {
            var request = _request.UpdateLength(value);
            await LoadPages(request, ResetCancellation()).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Trace.TraceError($"[CollectionLoader] 페이지 크기 로드 실패: {ex}"); }
    }

    async partial void OnCurrentPageChanged(int value)
    {
        try
        {
            // CurrentPage counts from 1 and the request counts from 0: page 3 becomes 2, and 0 or
            // below becomes 0.
            var request = _request.UpdatePage(Math.Max(value - 1, 0));
            await LoadPages(request, ResetCancellation()).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Trace.TraceError($"[CollectionLoader] 페이지 로드 실패: {ex}"); }
    }

    public void Dispose()
    {
        if (this.disposedValue) return;
        // The flag is set before the gate is taken, and ResetCancellation checks it under the same
        // lock, so once the current source is cancelled no new one is created.
        this.disposedValue = true;

        lock (_cancellationGate)
        {
            this.cancellation.Cancel();
            this.cancellation.Dispose();
        }

        GC.SuppressFinalize(this);
    }
}
