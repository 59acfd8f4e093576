/*
 * Adds @-mention autocompletion to an NGUI input field. Each accepted mention is recorded as a
 * ValidAt by start index and text. OnValueChanged, called on edits and from Update whenever the
 * cursor moves, keeps those indexes in step with the text, deletes a whole mention when a deletion
 * lands inside it, and opens, filters or closes the suggestion panel from the word at the cursor.
 * Suggestions come from SocialManager's user list and are built as AtUserButton children of the
 * grid, with arrow keys and Enter driving selection. On focus, saved highlight markup is stripped
 * back into ValidAts marked old; on submit, every @word gets the markup added again and the names
 * of new mentions go to SelectedGalleryItem.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using SmartLocalization;

public class ValidAt {
    public int startIndex;
    public string text;
    public bool old;
    public int endIndex {
        get {
            return startIndex + text.Length;
        }
    }

    public ValidAt(int startIndex, string text, bool old) {
        this.startIndex = startIndex;
        this.text = text;
        this.old = old;
    }
}

public class SuggestionInput : MonoBehaviour
{
    public GameObject suggestionPanel;
    public UIGrid suggestionGrid;
    public GameObject suggestionButtonPrefab;
    public int maxSuggestions;

    private UIInput _input;
    private SL_NGUIInput _slInput;

    private int _previousLength;
    private int _lastCursorIdx;
    private bool _suggesting;
    /// <summary>
    /// Set after a suggestion is inserted with its own trailing space, so the next OnValueChanged
    /// does not treat that space as confirming the top suggestion. It is cleared at the end of
    /// every OnValueChanged.
    /// </summary>
    private bool _ignoreSpace;
    private string _previousString = string.Empty;
    private List<ValidAt> _validAts = new List<ValidAt>();

    private List<AtUserButton> _atUserButtons = new List<AtUserButton>();

    /// <summary>
    /// Index into _atUserButtons; -1 means no row is highlighted.
    /// </summary>
    private int _selectedIdx = -1;

    // Use this for initialization
    void Awake() {
        // The object must carry both UIInput and SL_NGUIInput.
        _input = GetComponent<UIInput>();
        _slInput = GetComponent<SL_NGUIInput>();
        _input.hasSuggestions = true;
        _input.onSelect.Add(new EventDelegate(SelectedInput));
        _input.selectAllTextOnFocus = false;
        _input.onDeselect.Add(new EventDelegate(DeselectedInput));
    }

    void Start() {
        
    }

    // Update is called once per frame
    void Update() {
        if (_input.isSelected) {
            // Moving the cursor without typing still refreshes the suggestions, because
            // OnValueChanged reads the word under the new cursor.
            if (_input.cursorPosition != _lastCursorIdx && (_input.value != string.Empty )) {
                CursorMoved();
            }
            if (_suggesting) {
                if ( Input.GetKeyDown( KeyCode.DownArrow ) ) {
                    SelectDown();
                } else if ( Input.GetKeyDown( KeyCode.UpArrow ) ) {
                    SelectUp();
                } else if ( Input.GetKeyDown( KeyCode.KeypadEnter ) || Input.GetKeyDown( KeyCode.Return ) ) {
                    SuggestSelected();
                }
            }
        }
    }

    private void CursorMoved() {
        _lastCursorIdx = _input.cursorPosition;
        OnValueChanged();
    }

    /// <summary>
    /// Mentions at or after the edit point shift by the change in length on each call.
    /// </summary>
    public void OnValueChanged() {
        int lengthChange = _input.value.Length - _previousLength;
        for (int i = 0; i < _validAts.Count; i++) {
            // An insertion shifts every mention that starts at or after the insertion point. For
            // example, typing 2 characters at index 3 leaves the cursor at 5, and a mention at 3
            // moves to 5. A deletion shifts only mentions that start after the cursor.
            if (lengthChange > 0 ? _input.cursorPosition - lengthChange <= _validAts[i].startIndex : _input.cursorPosition < _validAts[i].startIndex) {
                _validAts[i].startIndex += lengthChange;
            }
        }
        string lastWord = GetWordAtIndex(_input.value, _input.cursorPosition);
        // The character just before the cursor, or the first character when the cursor is at 0, or
        // a space when the text is empty.
        char lastIndex = _input.value.Length > 0 ? _input.value[_input.cursorPosition == 0 ? 0 : _input.cursorPosition - 1] : ' ';
        bool edited = false;
        if (_input.value.Length < _previousLength) {
            // we can assume the text was either removed or edited here.
            // we need to figure out if the cursor was placed on a valid @<string> segment
            int startIndex = 0;
            int lengthRemoved = 0;
            foreach (ValidAt segment in _validAts) {
                // if so, remove the entire segment and update the string
                if (_input.cursorPosition >= segment.startIndex && _input.cursorPosition < segment.endIndex) {
                    string input = _input.value.Remove(segment.startIndex, segment.text.Length - 1);
                    _input.value = input;
                    edited = true;
                    startIndex = segment.startIndex;
                    lengthRemoved = segment.text.Length - 1;
                    _input.isSelected = true;
                    SetCursorPosition(segment.startIndex);
                    _validAts.Remove(segment);
                    // Leaving the loop right after Remove is needed, because changing the list
                    // during foreach would throw on the next step.
                    break;
                }
            }
            if (edited) {
                for (int i = 0; i < _validAts.Count; i++) {
                    ValidAt valid = _validAts[i];
                    if (valid.startIndex > startIndex) {
                        valid.startIndex -= lengthRemoved;
                    }
                }
                CloseSuggestions();
            }
        }
        if (!edited) {
            if (!_suggesting && lastWord.StartsWith("@")) {
                OpenSuggestions(lastWord);
            }
            else if (_suggesting) {
                // A typed space accepts the top suggestion when the word before it matches the top
                // label, ignoring case. Otherwise it closes the list.
                if (lastIndex == ' ' && _ignoreSpace == false) {
                    string secondLastWord = GetWordAtIndex(_input.value, _input.cursorPosition - 1);
                    if (suggestionGrid.transform.childCount > 0 && secondLastWord.ToLower() == _atUserButtons[0].label.text.ToLower()) {
                        SuggestionPressed(_atUserButtons[0].label.text, true);
                    } else {
                        CloseSuggestions();
                    }
                } else if (!lastWord.StartsWith("@")) {
                    CloseSuggestions();
                } else {
                    UpdateSuggestionList( lastWord );
                }
            }
        }
        _previousLength = _input.value.Length;
        _previousString = _input.value;
        
        if( _ignoreSpace ) {
            _ignoreSpace = false;
        }
    }

    /// <summary>
    /// Each pass strips one pair of highlight markers and records the inner text as an old mention
    /// at the opening marker's index. Because every search runs on the already-stripped text, these
    /// indexes line up with the plain text. A closing marker must follow every opening one.
    /// </summary>
    private void SelectedInput() {
        bool finished = false;
        while (!finished) {
            int usernameHighlightStart = _input.value.IndexOf("[c][9E58A2]");
            if (usernameHighlightStart == -1) {
                finished = true;
            } else {
                int startIdx = usernameHighlightStart + "[c][9E58A2]".Length;
                int finishIdx = _input.value.IndexOf("[-][/c]");
                string tempAt = _input.value.Substring(startIdx, finishIdx - startIdx);
                string replaced = _input.value.Remove(finishIdx, "[-][/c]".Length);
                replaced = replaced.Remove(usernameHighlightStart, "[c][9E58A2]".Length);
                
                _input.value = replaced;
                _validAts.Add(new ValidAt(usernameHighlightStart, tempAt, true));
            }
        }
    }

    private void DeselectedInput() {
        CloseSuggestions();
    }

    private bool ContainsValidAt(string input) {
        foreach (ValidAt valid in _validAts) {
            if (valid.text == input) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes only the first mention with that exact start index.
    /// </summary>
    private void RemoveValidAt(int startIndex) {
        foreach (ValidAt valid in _validAts) {
            if (valid.startIndex == startIndex) {
                _validAts.Remove(valid);
                break;
            }
        }
    }

    private ValidAt GetValidAtAtIndex(int idx) {
        foreach (ValidAt valid in _validAts) {
            if (valid.startIndex == idx) {
                return valid;
            }
        }
        return null;
    }

    public void OnSubmit() {
        List<string> atsInComment = new List<string>();
        bool finished = false;
        string scanString = _input.value;
        string newInput = _input.value;
        int debugSafety = 0;
        while (!finished) {
            int atIdx = scanString.LastIndexOf('@');
            if (atIdx != -1) {
                ValidAt valid = GetValidAtAtIndex(atIdx);
                if (valid != null) {
                    newInput = newInput.Insert(valid.startIndex + valid.text.Length, "[-][/c]");
                    newInput = newInput.Insert(valid.startIndex, "[c][9E58A2]");
                    if (!valid.old) {
                        atsInComment.Add(valid.text.TrimStart(new char[] { '@' }));
                    }
                } else {
                    int wordEnd = scanString.IndexOf(' ', atIdx);
                    string word = wordEnd == -1 ? scanString.Substring(atIdx) : scanString.Substring(atIdx, wordEnd - atIdx);
                    newInput = newInput.Insert(atIdx + word.Length, "[-][/c]");
                    newInput = newInput.Insert(atIdx, "[c][9E58A2]");
                    atsInComment.Add(word.TrimStart(new char[] { '@' }));
                }
                scanString = scanString.Substring(0, atIdx);
            } else {
                finished = true;
            }
            debugSafety++;
            if (debugSafety > 25) {
                Debug.Log("force exiting OnSubmit while loop\natIdx = " + atIdx + "\nscanString = " + scanString + "\nnewInput = " + newInput);
                finished = true;
                break;
            }
        }

        _input.value = newInput;
        // Lets the label render the inserted markup instead of showing it as text.
        _input.label.supportEncoding = true;
        _slInput.OnTextChanged();
        CloseSuggestions();
        // An empty list is passed on as null.
        if (atsInComment.Count == 0) {
            SelectedGalleryItem.Instance.SubmitComment(null);
        } else {
            SelectedGalleryItem.Instance.SubmitComment(atsInComment);
        }
        _input.isSelected = false;
        _validAts.Clear();
    }

    /// <summary>
    /// Stops at the last grid child. The first press moves from -1 to row 0.
    /// </summary>
    private void SelectDown() {
        if (_selectedIdx == suggestionGrid.transform.childCount - 1) {
            return;
        }
        if( _selectedIdx > -1 ) {
            _atUserButtons[_selectedIdx].selected.SetActive( false );
        }
        _selectedIdx++;
        _atUserButtons[_selectedIdx].selected.SetActive( true );
    }

    private void SelectUp() {
        // Stops at row 0, so the arrow keys cannot return to having no selection.
        if (_selectedIdx <= 0) {
            return;
        }
        if( _selectedIdx > -1 ) {
            _atUserButtons[_selectedIdx].selected.SetActive( false );
        }
        _selectedIdx--;
        _atUserButtons[_selectedIdx].selected.SetActive( true );
    }

    private string GetWordAtIndex(string input, int cursorPosition) {
        foreach (ValidAt valid in _validAts) {
            if (cursorPosition > valid.startIndex && 
                cursorPosition < valid.endIndex) 
            {
                return valid.text;
            }
        }

        int lengthOfLastWord = input.Length == 0 ? -1 : input.IndexOf( ' ', cursorPosition );
        string word = string.Empty;
        if( lengthOfLastWord != -1 ) {
            word = input.Substring( 0, lengthOfLastWord );
        } else {
            word = input;
        }
        if( word.LastIndexOf( ' ' ) != -1 ) {
            word = word.Substring( 1 + word.LastIndexOf( ' ' ) );
        }
        return word;
    }

    private int GetWordStartIndexAtIndex( string input, int cursorPosition ) {
        int lengthOfLastWord = input.IndexOf( ' ', cursorPosition );
        string word = string.Empty;
        if( lengthOfLastWord != -1 ) {
            word = input.Substring( 0, lengthOfLastWord );
        } else {
            word = input;
        }
        if( word.LastIndexOf( ' ' ) != -1 ) {
            return word.LastIndexOf( ' ' ) + 1;
        }
        return 0;
    }


    private void OpenSuggestions( string word ) {
        suggestionPanel.SetActive( true );
        // update the suggestions grid list
        UpdateSuggestionList( word );
        _suggesting = true;
    }

    private void CloseSuggestions() {
        ClearList();
        _selectedIdx = -1;
        suggestionPanel.SetActive( false );
        _suggesting = false;
    }

    private void UpdateSuggestionList( string word ) {
        ClearList();
        word = word.TrimStart( new char[] { '@' } );
        // At most maxSuggestions names are requested, matched on the word without its '@'.
        List<string> topNames = SocialManager.Instance.userList.GetMatchingNames( word, maxSuggestions );
        foreach( string name in topNames ) {
            GameObject go = NGUITools.AddChild( suggestionGrid.gameObject, suggestionButtonPrefab );
            go.transform.localPosition = Vector2.zero;
            AtUserButton button = go.GetComponent<AtUserButton>();
            button.SetUser( name, -1, string.Empty );
            // Each click calls SuggestionPressed with that button's name as the first parameter.
            EventDelegate parameter = new EventDelegate( this, "SuggestionPressed" );
            parameter.parameters[ 0 ] = new EventDelegate.Parameter( name );
            go.GetComponent<UIButton>().onClick.Add( parameter );
            _atUserButtons.Add( button );
        }

        StartCoroutine( RepositionGrid() );
    }

    private IEnumerator RepositionGrid() {
        // Destroy only takes effect at the end of the frame, so repositioning in the same frame
        // would still count the old children.
        yield return null; // frame delay
        suggestionGrid.Reposition();
        // Clamps a kept selection to the new list length and highlights that row again.
        if( _selectedIdx != -1 ) {
            if( _selectedIdx > suggestionGrid.transform.childCount - 1 ) {
                _selectedIdx = suggestionGrid.transform.childCount - 1;
            } else if( suggestionGrid.transform.childCount == 0 ) {
                _selectedIdx = -1;
            }
            
            if( _selectedIdx != -1 ) {
                _atUserButtons[ _selectedIdx ].selected.SetActive( true );
            }
        }
    }

    private void ClearList() {
        for (int i = suggestionGrid.transform.childCount - 1; i >= 0; i--) {
            Destroy(suggestionGrid.GetChild(i).gameObject);
        }
        _atUserButtons.Clear();
    }

    public void SuggestSelected() {
        if( _selectedIdx > -1 ) {
            _input.justSuggested = true;
            string name = _atUserButtons[_selectedIdx].label.text.TrimStart( new char[] { '@' } );
            SuggestionPressed( name );
        }
    }

    public void SuggestionPressed(string suggestion, bool pressedSpace = false) {
        string word = GetWordAtIndex( _input.value, pressedSpace ? _input.cursorPosition - 1 : _input.cursorPosition );
        int idx = GetWordStartIndexAtIndex( _input.value, pressedSpace ? _input.cursorPosition - 1 : _input.cursorPosition );

        if (ValidAtExists(idx, (suggestion.StartsWith("@") ? string.Empty : "@") + suggestion)) {
            return;
        }

        string modified = _input.value.Remove(idx, word.Length);
        modified = modified.Insert(idx, (suggestion.StartsWith("@") ? string.Empty : "@") + suggestion + (pressedSpace ? string.Empty : " "));
        if (!pressedSpace) {
            _ignoreSpace = true;
        }
        _input.value = modified;
        _validAts.Add(new ValidAt(idx, (suggestion.StartsWith("@") ? string.Empty : "@") + suggestion, false));
        _input.isSelected = true;
        // The cursor always jumps to the end of the text, even when the mention sits in the
        // middle.
        SetCursorPosition(_input.value.Length);
        CloseSuggestions();
    }

    /// <summary>
    /// Setting the selection start and end to the same index collapses any selection to a bare
    /// cursor.
    /// </summary>
    private void SetCursorPosition(int idx) {
        _input.cursorPosition = idx;
        _input.selectionStart = idx;
        _input.selectionEnd = idx;
    }

    private bool ValidAtExists(int startIdx, string word) {
        foreach (ValidAt valid in _validAts) {
            if (valid.startIndex == startIdx && valid.text == word) {
                return true;
            }
        }
        return false;
    }
}
