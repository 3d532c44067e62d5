# PELNELIN Кроење Lite — main window. Program.Main runs this script in STA on its own thread,
# after the trial and licence check, with the install folder as the current directory.
Add-Type -AssemblyName System.Windows.Forms, System.Drawing

$form = New-Object System.Windows.Forms.Form
$form.Text = 'PELNELIN Кроење Lite'
$form.ClientSize = New-Object System.Drawing.Size(640, 420)
$form.StartPosition = 'CenterScreen'
$form.Font = New-Object System.Drawing.Font('Segoe UI', 10)

# logo.png is installed beside the program; .NET resolves the relative path against the
# process's current directory, which Program sets to the install folder.
$logo = New-Object System.Windows.Forms.PictureBox
$logo.Image = [System.Drawing.Image]::FromFile('logo.png')
$logo.SizeMode = 'Zoom'
$logo.SetBounds(20, 20, 600, 280)
$form.Controls.Add($logo)

$status = New-Object System.Windows.Forms.Label
$status.Text = [JalnoLin.Demo]::Description
$status.SetBounds(20, 320, 420, 60)
$form.Controls.Add($status)

# Registration is a trial user's only way to register before the demo ends; the status line is
# read again afterwards, so a new activation shows at once.
$register = New-Object System.Windows.Forms.Button
$register.Text = 'Регистрација...'
$register.SetBounds(460, 320, 160, 34)
$register.Add_Click({ [JalnoLin.Demo]::ShowRegistration(); $status.Text = [JalnoLin.Demo]::Description })
$form.Controls.Add($register)

[System.Windows.Forms.Application]::Run($form)
