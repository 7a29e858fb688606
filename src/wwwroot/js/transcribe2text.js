// Scripts that the Transcribe page calls through JS interop.
window.transcribe2textDropZone = {
    // Files dropped on the zone are handed to the file input, whose change event Blazor reads.
    initialize(dropZoneId, fileInputId) {
        const zone = document.getElementById(dropZoneId);
        const input = document.getElementById(fileInputId);
        if (!zone || !input) {
            return;
        }
        zone.addEventListener('dragover', e => {
            e.preventDefault();
            zone.classList.add('dragging');
        });
        zone.addEventListener('dragleave', () => zone.classList.remove('dragging'));
        zone.addEventListener('drop', e => {
            e.preventDefault();
            zone.classList.remove('dragging');
            if (input.disabled || !e.dataTransfer || e.dataTransfer.files.length === 0) {
                return;
            }
            input.files = e.dataTransfer.files;
            input.dispatchEvent(new Event('change', { bubbles: true }));
        });
    }
};

window.transcribe2textFileInput = {
    // Clearing the value lets the same file raise a change event again.
    reset(id) {
        const input = document.getElementById(id);
        if (input) {
            input.value = '';
        }
    }
};

window.transcribe2textAudioSync = {
    scrollToSegment(elementId) {
        document.getElementById(elementId)?.scrollIntoView({ behavior: 'smooth', block: 'center' });
    }
};
