<%@ Page Title="Recruit" Language="C#" MasterPageFile="~/Recruitment/careerportal.Master" AutoEventWireup="true" Inherits="Enterprise.Recruitment.recruit" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Recruit</h1>
</asp:Content>
