using System;

namespace FwUpdateUI
{
    /// <summary>
    /// Every member returns void, so the only report back from the implementing form is the CloseUI
    /// event.
    /// </summary>
    public interface IFwUpdateUI
    {
        //EventArgs for the close UI event
        event EventHandler<ApplicationCloseEventArgs> CloseUI;

        //Methods to put inside the controls for form modification
        void InitializeFields();
        void InitializeResetFields();
        void MakeVisible();
        void SetPercent(int percent);
        void SetSuccess(int time);
        void SetSuccessPCIeReset();
        void SetFailure(int state, int errorcode);
        void SetStatus(int status);
        void SetBytes(int currentBytes, int totalBytes);
        void SetNumFiles(int numFiles);
        void SetDownloadTime(int bytes, int time);

        void CallaRexCrash(int state, int errorCode);
        void FdtCrash();

        //Manage/Process the user actions that the contorls or constructor did
        void OnCloseUI(ApplicationCloseEventArgs e);

    }
}
